/*
 * Describes one program to launch on a session switch, read from and written to attributes of an
 * Executable element.
 */
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace LockAndExecute
{
    /// <summary>
    /// Attributes missing from the XML keep the constructor values, so an element giving only
    /// FileName runs on SessionLock with every flag off.
    /// </summary>
    public class Executable
    {
        public Executable()
        {
            this.FileName = string.Empty;
            this.Arguments = string.Empty;
            this.Trigger = SessionSwitchReason.SessionLock;
            this.UseShellExecute = false;
            this.WaitToFinish = false;
            this.CreateWindow = false;
        }

        [XmlAttribute("FileName")]
        public string FileName { get; set; }

        [XmlAttribute("Arguments")]
        public string Arguments { get; set; }

        [XmlAttribute("Trigger")]
        public SessionSwitchReason Trigger { get; set; }

        [XmlAttribute("UseShellExecute")]
        public bool UseShellExecute { get; set; }

        [XmlAttribute("WaitToFinish")]
        public bool WaitToFinish { get; set; }

        [XmlAttribute("CreateWindow")]
        public bool CreateWindow { get; set; }
    }
}
