/*
 * Holds the node's shared tuning values: port, buffer size, timeouts, lookup parameters, lifetimes
 * of messages, certificates and comments, storage path, key sizes, text length limits and cache
 * limits. It also defines Validity, a small result value that pairs a pass/fail flag with a
 * message and can become an exception. Values marked const are fixed at compile time; the static
 * fields can be changed at run time, and the volatile ones are written so other threads see
 * updates without locking.
 */
using System;

namespace Distropine
{
    public static class Consts
    {

        public const int default_port = 5721;
        /// <summary>
        /// 128 * 1024 gives 131072 bytes.
        /// </summary>
        public const int ReceiveBufferSize = 128 * 1024;
        public static TimeSpan ResponseTimeout = TimeSpan.FromSeconds(15);
        public static TimeSpan UpnpRouterSearchTimeout = TimeSpan.FromSeconds(15);
        public static TimeSpan UpnpRouterRespTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Volatile so a change made on one thread is seen by readers on other threads without a
        /// lock.
        /// </summary>
        public static volatile int k = 7;
        /// <summary>
        /// Recomputed on every read, so it follows k; integer arithmetic truncates, e.g. k = 7
        /// gives 21 / 2 = 10.
        /// </summary>
        public static int k_ { get { return k * 3 / 2; } }
        public static volatile int ReplicationInterval = 2 * 60;

        // alpha: how many parallel, unresolved, lookup sessions can be run at a time
        public static volatile int alpha = 3;
        public const int BtwBstrapAttempts = 60;
        public const int BstrapShootingLowBucket = 145;

        public static TimeSpan MotdDurability = TimeSpan.FromMinutes(30);
        public static TimeSpan BaseCertDurability = TimeSpan.FromDays(3);
        public static TimeSpan BaseCommentDurability = TimeSpan.FromDays(1);
        public static TimeSpan CaCommentDurability = TimeSpan.FromDays(14);
        public static TimeSpan MaxCommentDurability = TimeSpan.FromDays(30);
        public static TimeSpan BaseExpirationReserve = TimeSpan.FromHours(12);


        public const string DbFilePath = @"data\"; // db4o database file path, relative
        public const int AllItemsAssurance = 1; // How many nodes to ask, in worst case returns all comments, but if some are "fake", probably more items are wrong, too
        public static int SRD = 2; // requested result depth
        public static TimeSpan TimeBetweenCmtLkps = TimeSpan.FromMinutes(2);
        public static TimeSpan TimeBetweenDirLkps = TimeSpan.FromMinutes(5);

        #region Sx-specific
        public const int RsaKeySize = 1024;
        public const int AesKeySize = 128;
        public const int PuzzleComplexity = 4;

        public const int MaxBodyLength = 400;
        public const int MaxNickLength = 32;
        public const int MaxUrlLength = 255;

        public static int CmtsPerPageGui = 5;
        #endregion

        public static TimeSpan TimeBetweenCacheCleanups = TimeSpan.FromMinutes(3); // frequency of cache cleanups, any check to lookups, dataitems and directories netmaps
        public static int CommentsInCacheLimit = 10;
        public static int LkpPendingReqsLimit = 32;
    }

    public struct Validity
    {
        /// <summary>
        /// Builds a fresh value on each access; note that a default Validity has IsValid false and
        /// a null Msg.
        /// </summary>
        public static Validity Okey { get { return new Validity() { IsValid = true, Msg = "okey" }; } }
        public static Validity Create(bool isValid, string msg) { return new Validity { IsValid = isValid, Msg = msg }; }
        /// <summary>
        /// Msg goes through string.Format, so literal braces must be doubled and placeholders must
        /// match prms or a FormatException is thrown.
        /// </summary>
        public static Validity Error(string msg, params object[] prms) { return new Validity() { IsValid = false, Msg = string.Format(msg, prms) }; }
        /// <summary>
        /// MissingData(false) yields a valid result with the same "okey" message as Okey.
        /// </summary>
        public static Validity MissingData(bool isMissing = true) { return new Validity() { IsValid = !isMissing, Msg = isMissing ? "Inner data missing." : "okey" }; }

        /// <summary>
        /// Setters are private, so values come only from the factory members above or from
        /// default(Validity).
        /// </summary>
        public bool IsValid { get; private set; }
        public string Msg { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: [{1}]", IsValid ? "valid" : "invalid", Msg);
        }

        public Exception AsException()
        {
            // Null for a valid result lets callers write a throw only when the result is non-null.
            if (IsValid) { return null; }
            else { return new Exception(this); }
        }

        /// <summary>
        /// Inside Validity the name Exception refers to this nested type, which is why the base
        /// class is written as System.Exception.
        /// </summary>
        public class Exception : System.Exception
        {
            public Exception(Validity v) : base(v.Msg) { }
        }
    }
}
