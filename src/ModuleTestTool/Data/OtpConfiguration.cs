using System.Xml.Serialization;

namespace ModuleTestTool.Data
{
    [System.Serializable]
    public class OtpConfiguration
    {
        /// <summary>
        /// Element names are fixed here, so renaming the properties keeps existing files readable.
        /// </summary>
        [XmlElement("VddOtpControl")]
        public bool VddOtpControl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [GND sens control].
        /// </summary>
        [XmlElement("GndSensControl")]
        public  bool GndSensControl { get; set; }
    }
}
