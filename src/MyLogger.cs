/*
 * Wraps the shared NLog logger Program.log. Each message gets a prefix with the contact's port,
 * node id, layer number and an optional label. Info is filtered by the static layer range and an
 * optional node filter, while the warning and error methods ignore those filters. Any exception
 * raised while formatting or writing is caught and reported through LogInternalLoggerEx, which
 * swallows its own failures.
 */
using System;

using NLog;

namespace Distropine
{
	public class MyLogger
	{
		private decimal forLayer;
		private string prefix;
		private Logger log;
		private MyContact myContact;

		public MyLogger(decimal forLayer, MyContact contact=null, object label=null)
		{
			this.log=Program.log;
			this.forLayer=forLayer;
			SetPrefix(contact, label);
		}

		/// <summary>
		/// With the default minimum of 3, Info from loggers created for layer 1, 1.5 or 2 is
		/// dropped.
		/// </summary>
		public static decimal minLogLevel=3M;
		public static decimal maxLogLevel=int.MaxValue;
		/// <summary>
		/// The default zero turns node filtering off.
		/// </summary>
		public static DhtAddress mycontactFilter=DhtAddress.zero;
		public void SetPrefix(MyContact contact, object label)
		{
			myContact=contact;
			// The "0.#" format gives "L1.5/" for 1.5 and "L1/" for 1; a missing contact shows
			// "????".
			prefix=string.Format("UDP({0}) nodeID({1}) L{2}/",
			contact==null ? "????" : contact.IpEnd.Port.ToString(),
			contact==null ? "????" : contact.NodeId.ToString(),
			forLayer.ToString("0.#"));
			string label2;
			if(label!=null) {
				// A Type label uses only its short name.
				if(label is Type) label2=(label as Type).Name; else label2=label.ToString();
				prefix+=label2+": ";
			}
		}

		public void Info(string mes, params object[] args)
		{
			try {
				if(MyLogger.minLogLevel<=forLayer && forLayer<=MyLogger.maxLogLevel && 
					(MyLogger.mycontactFilter==DhtAddress.zero || myContact.NodeId==MyLogger.mycontactFilter))
				{	
					log.Info(string.Format(prefix+mes, args));
				}
			}
			catch (Exception ex) {
				LogInternalLoggerEx("Info", prefix+mes, ex);
			}
		}
		public void Warning(string mes, params object[] args)
		{
			try {
				log.Warn(string.Format(prefix+mes, args));
			} catch (Exception ex) {
				LogInternalLoggerEx("Warning", prefix+mes, ex);
			}
		}
		public void WarningException(string mes, Exception e, params object[] args)
		{
			try {
				log.WarnException(string.Format(prefix+mes, args)+"\n", e);
			} catch (Exception ex) {
				LogInternalLoggerEx("WarningException", prefix+mes, ex, e);
			}
		}
		public void ErrorException(string mes, Exception e, params object[] args)
		{
			try {
				log.ErrorException(string.Format(prefix+mes, args)+"\n", e);
			} catch (Exception ex) {
				LogInternalLoggerEx("ErrorException", prefix+mes, ex, e);
			}
		}
		public void InfoException(string mes, Exception e, params object[] args)
		{
			try {
				log.InfoException(string.Format(prefix+mes, args)+"\n", e);
			} catch(Exception ex) {
				LogInternalLoggerEx("InfoException", prefix+mes, ex, e);
			}
		}
		
		/// <summary>
		/// Reports a failure from a logging call with the original message and, if present, the
		/// original exception. A failure here is swallowed so that logging never throws to callers.
		/// </summary>
		private void LogInternalLoggerEx(string where, string origMsg, Exception loggerEx, Exception origEx=null)
		{
			string ms;
			if(origEx==null) {
				ms=string.Format("Exception in MyLogger.{0}. Log msg: '{1}'.", where, origMsg);
			}
			else {
				ms=string.Format("Exception in MyLogger.{0}. Logged msg: '{1}'. Logged ex: [{2}]\n.", where, origMsg, origEx);
			}
			try {
				log.ErrorException(ms, loggerEx);
			}
			catch { }
		}
	}// end class MyLogger
}
