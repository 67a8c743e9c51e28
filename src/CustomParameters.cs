/*
 * Reads the server address and secure-connection flag from an installer context's parameters,
 * using the key names held in the nested Keys class.
 */
using System.Configuration.Install;

namespace IXVEVO.Hinch.Host.Configuration
{
    public class CustomParameters
    {
        public string SecureConnection { get; }
        public string ServerAddress { get; }


        /// <summary>
        /// No check is made here, so a missing parameter is passed on as whatever the parameter
        /// dictionary returns.
        /// </summary>
        public CustomParameters(InstallContext installContext)
        {
            ServerAddress = installContext.Parameters[Keys.ServerAddress];
            SecureConnection = installContext.Parameters[Keys.SecureConnection];
        }

        public class Keys
        {
            public const string ServerAddress = "ServerAddress";
            public const string SecureConnection = "SecureConnection";

        }
    }
}
