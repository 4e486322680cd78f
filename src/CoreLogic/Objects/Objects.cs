using System.Xml.Serialization;

namespace CoreLogic.Objects
{
    /// <summary>
    /// The objects file: the cameras and microphones to capture from.
    /// </summary>
    [XmlRoot("objects")]
    public class objects
    {
        [XmlArrayItem("camera")]
        public objectsCamera[] cameras;

        [XmlArrayItem("microphone")]
        public objectsMicrophone[] microphones;
    }

    public class objectsCamera
    {
        [XmlAttribute] public string name;
        public objectsCameraSettings settings;
    }

    public class objectsCameraSettings
    {
        /// <summary>The device path of the capture device.</summary>
        [XmlAttribute] public string substream;
        [XmlAttribute] public string namevaluesettings;
        /// <summary>Frames a second handed on at the most; 0 hands on every frame.</summary>
        [XmlAttribute] public int maxframerate;
    }

    public class objectsMicrophone
    {
        [XmlAttribute] public string name;
        public objectsMicrophoneSettings settings;
    }

    public class objectsMicrophoneSettings
    {
        /// <summary>The device path, optionally ending in /opt/N to pick the Nth capability.</summary>
        [XmlAttribute] public string sourcename;
    }
}
