/*
 * Describes failures as an error category plus an optional underlying exception, and exposes
 * update flags read from the client singleton. TELVATOException wraps such a description and
 * builds its message from the category and the inner exception's message.
 */
using System;

namespace TELVATO
{
	public class TELVATOError
	{
		public enum TELVATOErrorType
		{
			Network,
			Server,
			Conversion,
			FileNotFound,
			Storage,
			Internal,
			None,
			ServiceUnavailable
		}
		public TELVATODocument Document;
		public Exception mException;
		public TELVATOError(TELVATOErrorType type, Exception ex)
		{
			this.Type = type;
			// Starts null; the field is public, so other code can attach a document afterwards.
			this.Document = null;
			this.mException = ex;
		}

		public TELVATOErrorType Type { 
			get;
			internal set; 
		}

		public bool UpdateAvailable {
			// Read from the singleton on each access, so the value is current when checked rather
			// than when the error was made.
			get { return TELVATOClient.Instance.UpdateAvailable; }
		}

		public bool UpdateRequired {
			get { return TELVATOClient.Instance.UpdateRequired; }
		}
	}

	public class TELVATOException : Exception {
		public TELVATOError Error {
			get;
			private set;
		}

		internal TELVATOException (TELVATOError.TELVATOErrorType type, Exception ex) {
			this.Error = new TELVATOError (type, ex);
		}

		public override string Message {
			get {
				String txt = "TELVATOException ";
				if (TELVATOError.TELVATOErrorType.Network == this.Error.Type) {
					txt += "Network error";
				} else if (TELVATOError.TELVATOErrorType.Conversion == this.Error.Type) {
					txt += "Conversion error"; 
				} else if (TELVATOError.TELVATOErrorType.FileNotFound == this.Error.Type) {
					txt += "File not found";
				} else if (TELVATOError.TELVATOErrorType.Internal == this.Error.Type) {
					txt += "Internal error";
				} else if (TELVATOError.TELVATOErrorType.Server == this.Error.Type) {
					txt += "Server Error";
				} else if (TELVATOError.TELVATOErrorType.Storage == this.Error.Type) {
					txt += "Storage error";
				} else {
					txt += "[Internal]";
				}

				// For example, Network with an inner message "timeout" gives "TELVATOException
				// Network error : timeout".
				if (this.Error.mException != null) {
					txt += " : " + this.Error.mException.Message;
				}

				return txt;
			}
		}
	}
}
