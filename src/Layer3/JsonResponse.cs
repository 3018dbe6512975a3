/*
 * Serialisable result of a request, holding the user's nickname, progress and success flags and an
 * optional payload. The two factories build an error with a formatted message and a success with
 * no payload.
 */
using System;

using Newtonsoft.Json;

namespace Distropine.Layer3
{
    public class JsonResponse
    {
        public readonly string userIdentity;
        public readonly bool inProgress;
        public readonly bool isOk;
        public readonly object inner;

        public JsonResponse(MyIdentity identity, bool inProgress, bool isOk, object inner = null)
        {
            // Without an identity, the nickname is null.
            this.userIdentity = (identity == null) ? null : identity.Nickname;
            this.inProgress = inProgress;
            this.isOk = isOk;
            this.inner = inner;
        }

        public override string ToString()
        {
            return String.Format("{0} userIdentity:\"{1}\", isProgress:({2}), isOk:({3}), inner:[{4}].", GetType().Name, userIdentity, inProgress, isOk, inner);
        }

        public static JsonResponse Error(MyIdentity identity, string msg, params object[] formatargs)
        {
            // The error message is carried in inner, formatted from msg with formatargs.
            return new JsonResponse(identity, inProgress: false, isOk: false, inner: String.Format(msg, formatargs));
        }
        public static JsonResponse Okey(MyIdentity identity, bool inProgress)
        {
            return new JsonResponse(identity, inProgress: inProgress, isOk: true, inner: null);
        }

    }
}
