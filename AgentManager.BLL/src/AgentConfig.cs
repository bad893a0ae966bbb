/*
 * Holds an agent's settings as a plain object that XmlSerializer can read and write: input and
 * output folder paths, an enable flag for each feature, and the service settings. Each XmlElement
 * attribute maps its property to an element of the same name.
 */
using System.Xml.Serialization;

namespace AgentManager.BLL
{
    /// <summary>
    /// Object che rappresenta la configurazione dell'agent
    /// </summary>
    public class AgentConfig
    {
        [XmlElement("NodeLicense")]
        public string NodeLicense { get; set; }

        [XmlElement("InvioRicezioneSdiEnable")]
        public bool InvioRicezioneSdiEnable { get; set; }

        [XmlElement("FolderIn")]
        public string FolderIn { get; set; }

        [XmlElement("FolderOut1")]
        public string FolderOut1 { get; set; }

        [XmlElement("FolderOut2")]
        public string FolderOut2 { get; set; }

        [XmlElement("NoSDIEnable")]
        public bool NoSDIEnable { get; set; }

        [XmlElement("FolderInNoSdi")]
        public string FolderInNoSdi { get; set; }

        [XmlElement("PassiveCassettoFiscaleEnable")]
        public bool PassiveCassettoFiscaleEnable { get; set; }

        [XmlElement("FolderInPassiveCassettoFiscale")]
        public string FolderInPassiveCassettoFiscale { get; set; }

        [XmlElement("OrdiniNSOEnable")]
        public bool OrdiniNSOEnable { get; set; }

        [XmlElement("FolderInOrdiniNSO")]
        public string FolderInOrdiniNSO { get; set; }

        [XmlElement("ErpPackEnable")]
        public bool ErpPackEnable { get; set; }

        [XmlElement("FolderInErpPack")]
        public string FolderInErpPack { get; set; }

        [XmlElement("FolderOut1ErpPack")]
        public string FolderOut1ErpPack { get; set; }

        [XmlElement("FolderOut2ErpPack")]
        public string FolderOut2ErpPack { get; set; }

        [XmlElement("DocAnalogiciEnable")]
        public bool DocAnalogiciEnable { get; set; }

        [XmlElement("FolderInDocAnalogici")]
        public string FolderInDocAnalogici { get; set; }

        /// <summary>
        /// ServiceDescription through ServiceDisplayName carry no attribute, yet XmlSerializer
        /// still maps each public read/write property to an element named after the property.
        /// </summary>
        public string ServiceDescription { get; set; }

        public string ServiceStartupType { get; set; }

        public string AccountName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The initializer supplies the display name when the object is built. Deserializing a
        /// document that contains this element replaces it.
        /// </summary>
        public string ServiceDisplayName { get; set; } = "DATUMAgent";

    }
}
