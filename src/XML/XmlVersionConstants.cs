namespace QUADATO.Harness.StdProviders.XML.Upgrade
{
    /// <summary>Format versions of the XML library (dbconfig.version); each value is the number in its name.</summary>
    public enum XmlDBVersionConstants
    {
        XmlDBVersion4001 = 4001, XmlDBVersion5006 = 5006,
        XmlDBVersion6002 = 6002, XmlDBVersion6003 = 6003, XmlDBVersion6004 = 6004, XmlDBVersion6005 = 6005, XmlDBVersion6006 = 6006, XmlDBVersion6007 = 6007,
        XmlDBVersion7000 = 7000, XmlDBVersion7001 = 7001, XmlDBVersion8000 = 8000, XmlDBVersion8001 = 8001,
        XmlDBVersion9000 = 9000, XmlDBVersion9001 = 9001, XmlDBVersion9002 = 9002, XmlDBVersion9003 = 9003, XmlDBVersion9004 = 9004,
        XmlDBVersion9005 = 9005, XmlDBVersion9006 = 9006, XmlDBVersion9007 = 9007, XmlDBVersion9008 = 9008, XmlDBVersion9009 = 9009,
        XmlDBVersion9010 = 9010, XmlDBVersion9011 = 9011, XmlDBVersion9012 = 9012, XmlDBVersion9013 = 9013, XmlDBVersion9014 = 9014,
        XmlDBVersion9015 = 9015, XmlDBVersion9016 = 9016, XmlDBVersion9017 = 9017, XmlDBVersion9018 = 9018, XmlDBVersion9020 = 9020,
        XmlDBVersion9021 = 9021,
    }

    /// <summary>Format version of a part's properties (part.props_version).</summary>
    public enum XmlPropsVersionConstants { XmlPropsVersion9003 = 9003 }

    /// <summary>Format version of a part's data (part.data_version).</summary>
    public enum XmlDataVersionConstants { XmlDataVersion9006 = 9006 }
}
