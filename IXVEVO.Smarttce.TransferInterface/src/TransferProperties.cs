namespace IXVEVO.Smarttce.TransferInterface
{
    /// <summary>
    /// Where the CPS configuration of an application comes from: the config service (the ITG one
    /// when CpsItgEnvironment is set) and its cached copy, CpsBaseFolder\name\version\config.xml,
    /// used alone when CpsForceCached is set.
    /// </summary>
    public class CpsProperties
    {
        public string CpsApplicationName { get; set; }
        public string CpsApplicationVersion { get; set; }
        public bool CpsItgEnvironment { get; set; }
        public string CpsBaseFolder { get; set; }
        public bool CpsForceCached { get; set; }
    }

    /// <summary>
    /// CloudClientBaseFolder holds the backlog folders and the logs of the storage client.
    /// </summary>
    public class TransferInterfaceProperties : CpsProperties
    {
        public string CloudClientBaseFolder { get; set; }
    }

    public class ApolloProperties : TransferInterfaceProperties
    {
        public string AdpEndpoint { get; set; }
        public string AdpApplication { get; set; }
        public string AdpUid { get; set; }
        public bool AdpStructured { get; set; }
        public string AdpContent { get; set; }
        public string AdpSecretKey { get; set; }
    }

    public class HadoopProperties : TransferInterfaceProperties
    {
        public string HdfsEndpoint { get; set; }
        public string HdfsUser { get; set; }
        public bool HdfsSingleNode { get; set; }
    }

    public class HPCloudProperties : TransferInterfaceProperties
    {
        public string HpCloudIdentityEndpoint { get; set; }
        public string HpCloudObjectStorageEndpoint { get; set; }
        public string HpCloudTenantId { get; set; }
        public string HpCloudAccessKey { get; set; }
        public string HpCloudSecretKey { get; set; }
    }

    public enum ConnectionPolicy
    {
        APOLLO,
        HADOOP,
        HADOOP_THEN_HP_CLOUD,
        HP_CLOUD
    }

    public enum ConnectionType
    {
        INVALID,
        HDFS,
        HP_CLOUD,
        APOLLO
    }

    /// <summary>
    /// What the CPS configuration asks of the application: uninstall, stop or hold transfers.
    /// </summary>
    public enum ControlInterventionLevel
    {
        UNINSTALL,
        STOP,
        HOLD
    }
}
