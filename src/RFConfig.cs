using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

namespace RFeratorCPPWF
{
    /// <summary>
    /// A hub ID of the G4 system and, once a hub has joined under it, that hub's serial number.
    /// </summary>
    public class JoinedHub
    {
        public byte ID;
        public string SNum;
    }

    /// <summary>
    /// The configuration of one G4 device, dongle or hub, and for the dongle the hub lists of the
    /// whole system. A .g4d file, like a device's record, is the plain XML of this class.
    /// </summary>
    public class RFConfig
    {
        // Hub IDs run from 0 up to this count less one.
        public const int MaxHubCount = 8;
        // The device id a dongle gets when it is first configured; 0xFF marks a device never
        // configured.
        public const byte DongleDeviceID = 0xFE;

        public string SNum = "";
        public byte _device_id = 0xFF;
        // Nonzero for a hub.
        public byte _direct2hub;
        // The serial number of the joined hub at each hub ID, empty where none has joined.
        public string[] hubMap;

        [XmlIgnore]
        public ArrayList joinedHubs = new ArrayList();
        [XmlIgnore]
        public ArrayList unjoinedHubs = new ArrayList();
        [XmlIgnore]
        public string ErrorMsg = "";

        // The hub lists as the XML holds them. XmlSerializer would add to an ArrayList it finds
        // filled instead of replacing it, so it reads and writes these arrays.
        [XmlArray("joinedHubs")]
        public JoinedHub[] JoinedHubArray
        {
            get { return (JoinedHub[])joinedHubs.ToArray(typeof(JoinedHub)); }
            set { joinedHubs = new ArrayList(value); }
        }

        [XmlArray("unjoinedHubs")]
        public JoinedHub[] UnjoinedHubArray
        {
            get { return (JoinedHub[])unjoinedHubs.ToArray(typeof(JoinedHub)); }
            set { unjoinedHubs = new ArrayList(value); }
        }

        public RFConfig()
        {
            ResetHubMapList();
        }

        /// <summary>
        /// No hub joined: every hub ID is unjoined, and the hub map is empty.
        /// </summary>
        public void ResetHubMapList()
        {
            joinedHubs.Clear();
            unjoinedHubs.Clear();
            for (int id = 0; id < MaxHubCount; id++)
            {
                JoinedHub hub = new JoinedHub();
                hub.ID = (byte)id;
                unjoinedHubs.Add(hub);
            }
            GenHubMap();
        }

        public void GenHubMap()
        {
            hubMap = new string[MaxHubCount];
            for (int id = 0; id < MaxHubCount; id++)
                hubMap[id] = "";
            foreach (JoinedHub hub in joinedHubs)
                hubMap[hub.ID] = hub.SNum;
        }

        public void InitBrandNewDongle()
        {
            _device_id = DongleDeviceID;
            _direct2hub = 0;
            ResetHubMapList();
        }

        /// <summary>
        /// Makes this hub's configuration that of hub ID id in the system of the given dongle.
        /// </summary>
        public void initHub(ref byte id, RFConfig dongle)
        {
            _device_id = id;
            hubMap = (string[])dongle.hubMap.Clone();
        }

        public bool WriteCfgFile(string fp)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(fp))
                    new XmlSerializer(typeof(RFConfig)).Serialize(w, this);
                return true;
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Fills this instance from the file; on failure it is left as it was.
        /// </summary>
        public bool ReadCfgFile(string fp)
        {
            RFConfig f;
            try
            {
                using (StreamReader r = new StreamReader(fp))
                    f = (RFConfig)new XmlSerializer(typeof(RFConfig)).Deserialize(r);
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message;
                return false;
            }
            SNum = f.SNum;
            _device_id = f._device_id;
            _direct2hub = f._direct2hub;
            hubMap = f.hubMap;
            joinedHubs = f.joinedHubs;
            unjoinedHubs = f.unjoinedHubs;
            return true;
        }
    }
}
