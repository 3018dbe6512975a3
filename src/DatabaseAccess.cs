/*
 * Opens the node's embedded db4o database file and gives two helpers that delete or store one
 * object and commit at once. PrepareDb must run first, because Delete and Store work on the
 * container it returns.
 */
using System;
using System.IO;

using Db4objects.Db4o;
using Db4objects.Db4o.Linq;
using Db4objects.Db4o.Config;
using Db4objects.Db4o.Diagnostic;

using Distropine.Layer3;

namespace Distropine
{
    static class DatabaseAccess
    {
        static MyLogger log = new MyLogger(0, null, typeof(DatabaseAccess));

        static public IObjectContainer PrepareDb(string instanceName)
        {
            try
            {
                // The path is relative to the working directory, so each instance name gets its
                // own file under "data".
                string dbFileName = Path.Combine("data", instanceName + ".db");
                log.Info("Opening db4o database file at \"{0}\".", dbFileName);
                // Create whole workspace structure just in case.
                Directory.CreateDirectory(Path.GetDirectoryName(dbFileName));
                // End of strucutre creation.
                var configuration = Db4oEmbedded.NewConfiguration();
                configuration.Common.Queries.EvaluationMode(QueryEvaluationMode.Lazy);
                configuration.Common.ObjectClass(typeof(LhtEnvelope)).Indexed(true);
                configuration.Common.ObjectClass(typeof(LhtEnvelope)).ObjectField("Key").Indexed(true);
                configuration.Common.ObjectClass(typeof(LhtEnvelope)).ObjectField("InnerKey").Indexed(true);

                configuration.Common.Diagnostic.AddListener( new DiagnosticToTrace() );
                // Queries end up evaluated Immediate, because this call replaces the Lazy mode set
                // above.
                configuration.Common.Queries.EvaluationMode(QueryEvaluationMode.Immediate);
                // Stored objects are activated to full depth, so their whole object graphs load
                // with them.
                configuration.Common.ActivationDepth = int.MaxValue;
                return Db4oEmbedded.OpenFile(configuration, dbFileName);
            }
            catch (Exception e)
            {
                // Any failure is rethrown in a general Exception, with the cause kept as the inner
                // exception.
                throw new Exception("Error when opening db4o database file", e);
            }
        }

        static public void Delete(IObjectContainer db, object toDel)
        {
            db.Delete(toDel);
            // Committing after every delete or store makes each call its own transaction.
            db.Commit();
        }
        static public void Store(IObjectContainer db, object toStore)
        {
            db.Store(toStore);
            db.Commit();
        }
    }

}
