using IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform;
using IXVEVO.Smarttce.TransferInterface.AuthControl;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using IXVEVO.Smarttce.TransferInterface.Hadoop;
using IXVEVO.Smarttce.TransferInterface.HPCloud;
using System;

namespace IXVEVO.Smarttce.TransferInterface
{
    /// <summary>
    /// Builds a connection to ApolloClient, HpCloudClient or HadoopClient depending on the connection policy.
    /// </summary>
    public class ConnectionBuilder
    {
        /// <summary>
        /// Initialized when ConnectionBuilder is first used, so the log4net lookup runs at that
        /// point.
        /// </summary>
        private static readonly ILog LOG = Logging.GetLogger(typeof(ConnectionBuilder));

        private ApolloProperties _apolloProperties;
        private HadoopProperties _hadoopProperties;
        private HPCloudProperties _hpCloudProperties;

        /// <summary>
        /// Recieves a set of Apollo properties.
        /// </summary>
        /// <returns>The calling instance.</returns>
        /// <param name="properties"> Set of properties. </param>
        public ConnectionBuilder SetApolloProperties(ApolloProperties properties)
        {
            _apolloProperties = properties;
            return this;
        }

        /// <summary>
        /// Recieves a set of hadoop properties.
        /// </summary>
        /// <returns>The calling instance.</returns>
        /// <param name="properties"> Set of properties. </param>
        public ConnectionBuilder SetHadoopProperties(HadoopProperties properties)
        {
            _hadoopProperties = properties;
            return this;
        }

        /// <summary>
        /// Recieves a set of hp cloud properties.
        /// </summary>
        /// <returns>The calling instance.</returns>
        /// <param name="properties"> Set of properties. </param>
        public ConnectionBuilder SetHPCloudProperties(HPCloudProperties properties)
        {
            _hpCloudProperties = properties;
            return this;
        }

        /// <summary>
        /// Given a connection policy, tries to create a connection with its type instance.
        /// </summary>
        /// <returns>A connection to the cloud storage.</returns>
        /// <param name="policy">Connection policy to use.</param>
        public StorageClient Build(ConnectionPolicy policy)
        {
            // Each branch authenticates before constructing its client; a missing property set
            // throws rather than returning null, but for the Hadoop set of the fallback policy.
            switch (policy)
            {
                case ConnectionPolicy.APOLLO:
                    return BuildApolloClient();
                case ConnectionPolicy.HADOOP:
                    return BuildHadoopClient();
                case ConnectionPolicy.HADOOP_THEN_HP_CLOUD:
                    // Falls back to IXVEVO Cloud when no Hadoop properties are set or the Hadoop
                    // build returns null, which it does when HDFS cannot be reached; a refusal by
                    // the CPS configuration propagates and skips the fallback.
                    return (_hadoopProperties != null ? BuildHadoopClient() : null) ?? BuildHPCloudClient();
                case ConnectionPolicy.HP_CLOUD:
                    return BuildHPCloudClient();
            }
            // Reached for any enum value without a case above.
            throw new ArgumentException("Unkown cloud connection policy!");
        }

        private StorageClient BuildApolloClient()
        {
            if (_apolloProperties == null)
            {
                // The message is passed as the parameter name, which is how
                // ArgumentNullException's single-string constructor treats it.
                throw new ArgumentNullException("Apollo properties weren't set");
            }

            // Authentication must run before the client is created; an exception here prevents the
            // client from being built.
            AuthController.DoAuthentication(_apolloProperties);
            return new ApolloClient(_apolloProperties);
        }

        private StorageClient BuildHadoopClient()
        {
            if (_hadoopProperties == null)
            {
                throw new ArgumentNullException("Hadoop properties weren't set");
            }

            AuthController.DoAuthentication(_hadoopProperties);
            try
            {
                return new HadoopClient(_hadoopProperties);
            }
            catch (Exception ex)
            {
                LOG.Error("Couldn't build the Hadoop client", ex);
                return null;
            }
        }

        private StorageClient BuildHPCloudClient()
        {
            if (_hpCloudProperties == null)
            {
                throw new ArgumentNullException("IXVEVO Cloud properties weren't set");
            }

            AuthController.DoAuthentication(_hpCloudProperties);
            return new HpCloudClient(_hpCloudProperties);
        }

        /// <summary>
        /// Returns the type of connection being used from a cloud storage instance.
        /// </summary>
        /// <returns>The connection type.</returns>
        /// <param name="cloudStorageInstance">Cloud storage instance.</param>
        public static ConnectionType GetConnectionType(StorageClient cloudStorageInstance)
        {
            // Null maps to INVALID instead of throwing, so a failed build can be classified.
            if (cloudStorageInstance == null)
            {
                return ConnectionType.INVALID;
            }
            // Exact type comparison: a subclass of any of these clients does not match and falls
            // through to the exception.
            if (cloudStorageInstance.GetType().Equals(typeof(HadoopClient)))
            {
                return ConnectionType.HDFS;
            }
            else if (cloudStorageInstance.GetType().Equals(typeof(HpCloudClient)))
            {
                return ConnectionType.HP_CLOUD;
            }
            else if (cloudStorageInstance.GetType().Equals(typeof(ApolloClient)))
            {
                return ConnectionType.APOLLO;
            }

            throw new Exception("Unknown cloud storage instance");
        }
    }
}
