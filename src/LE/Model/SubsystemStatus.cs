using System;

namespace LE.Model {
    /// <summary>
    /// The last error of a subsystem, until it is cleared.
    /// </summary>
    public class SubsystemStatus {

        public enum EventClass {
            artnet
        }

        public class Event {
            public EventClass eventClass;
            public string message;
            public string details;
            public Exception exception;

            public Event(EventClass eventClass, string message, Exception exception) {
                this.eventClass = eventClass;
                this.message = message;
                this.exception = exception;
            }

            public Event(EventClass eventClass, string message, string details) {
                this.eventClass = eventClass;
                this.message = message;
                this.details = details;
            }

            public override string ToString() {
                string details = this.details;
                if (details == null && exception != null)
                    details = exception.Message;
                return details == null ? message : message + Environment.NewLine + details;
            }
        }

        // Set by the receive thread and read by the window's timer; one reference, so a reader
        // sees either the old or the new event.
        public Event Error { get; set; }

        public void clearError() {
            Error = null;
        }

        public bool HasErrors {
            get { return Error != null; }
        }

        // Only errors are recorded; nothing records a warning.
        public bool HasWarnings {
            get { return false; }
        }

        public override string ToString() {
            Event error = Error;
            return error == null ? "" : error.ToString();
        }
    }
}
