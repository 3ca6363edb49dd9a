/*
 * Carries one log message, its severity, time, optional data and a fail flag from ScriptLogger to
 * its writers. ToString gives the plain-text line; WriteXml gives the XML form: an event element
 * with severity, timestamp and, for failures, a failure attribute, containing the message and any
 * data each as a string element.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace ModuleLogger
{
    [Serializable]
    [XmlRoot("event")]
    public class TestEvent : IXmlSerializable
    {
        /// <summary>
        /// An empty data string is stored as null, so ToString appends nothing after the message
        /// and WriteXml omits the data element.
        /// </summary>
        public TestEvent(ScriptLogger.MsgSeverity sev, string msg, string dat, bool fail)
        {
            data = dat;
            if (data == string.Empty)
            {
                data = null;
            }
            message = msg;
            this.testFail = fail;
            severity = sev;
            time = DateTime.Now;
        }

        /// <summary>
        /// Parameterless constructor that XmlSerializer requires; its defaults mark the event as a
        /// failure.
        /// </summary>
        public TestEvent()
        {
            time = DateTime.Now;
            severity = ScriptLogger.MsgSeverity.COMMENT;
            testFail = true;
            message = "";
            data = null;
        }

        public override string ToString()
        {
            // Indexed by the MsgSeverity value, so this array must stay in step with that enum's
            // order: COMMENT 0, WARNING 1, DEBUG_INFO 2, ERROR 3, INFO 4, PASS 5.
            string[] severityNames = new string[] { "", " (WW)", " (DD)", " (EE)", "", "" };

            // E.g. a WARNING "low disk" without data gives the bracketed timestamp, " (WW)", then
            // " low disk " with a trailing space.
            return "[" + this.time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]" + severityNames[(int)this.severity] + " " + this.message + " " + this.data;
        }

        ScriptLogger.MsgSeverity severity;
        public ScriptLogger.MsgSeverity Severity
        {
            get { return severity; }
            set { severity = value; }
        }
		
        DateTime time;
        public DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        String message;
        public String Message
        {
            get { return message; }
            set { message = value; }
        }

        String data;
        public String Data
        {
            get { return data; }
            set { data = value; }
        }

        bool testFail;
        [XmlAttribute("Failure")]
        public bool TestFail
        {
            get { return testFail; }
            set { testFail = value; }
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void ReadXml(XmlReader reader)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void WriteXml(XmlWriter writer)
        {
            // Attributes are written before any child content, as XmlWriter requires; the
            // timestamp is the culture's long time format, time of day only.
            writer.WriteAttributeString("severity", this.Severity.ToString());
            writer.WriteAttributeString("timestamp", this.Time.ToLongTimeString());
            if (testFail)
            {
                writer.WriteAttributeString("failure", "FATAL ERROR");
            }
            // A string serializer wraps each text in its own string element.
            XmlSerializer serializer = new XmlSerializer(typeof(string));
            serializer.Serialize(writer, this.Message);
            if (!string.IsNullOrEmpty(this.Data))
            {
                serializer.Serialize(writer, this.Data);
            }
        }
    }
}
