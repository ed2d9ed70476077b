// Example: builds a storage connection from a settings file, sends the files left over from
// earlier runs, then uploads the given files and lists the container.
// usage: TransferExample <settings file> <APOLLO|HADOOP|HADOOP_THEN_HP_CLOUD|HP_CLOUD> <container> [file ...]
// The settings file holds Name=Value lines naming properties of ApolloProperties,
// HadoopProperties and HPCloudProperties, e.g. CpsBaseFolder=/tmp/cps or HdfsEndpoint=http://...
// Exit code: 0 all sent, 1 something was kept for a later run, 2 refused by the CPS configuration,
// 3 no connection (service unreachable, login refused, or no CPS configuration to be had).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.Smarttce.TransferInterface;
using IXVEVO.Smarttce.TransferInterface.AuthControl;

internal static class Program
{
    private static int Main(string[] args)
    {
        Dictionary<string, string> settings = File.ReadAllLines(args[0]).Where(line => line.Contains("="))
            .Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        ConnectionBuilder builder = new ConnectionBuilder()
            .SetApolloProperties(Load(new ApolloProperties(), settings))
            .SetHadoopProperties(Load(new HadoopProperties(), settings))
            .SetHPCloudProperties(Load(new HPCloudProperties(), settings));
        StorageClient connection;
        try
        {
            connection = builder.Build((ConnectionPolicy)Enum.Parse(typeof(ConnectionPolicy), args[1]));
        }
        catch (AuthControlException ex)
        {
            Console.WriteLine("Refused (" + ex.InterventionLevel + "): " + ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            Console.WriteLine("No connection: " + ex.Message);
            return 3;
        }
        if (connection == null)
        {
            Console.WriteLine("No connection: the storage service cannot be reached.");
            return 3;
        }
        using (StorageClient client = connection)
        {
            Console.WriteLine("Connection: " + ConnectionBuilder.GetConnectionType(client));
            bool flushed = client.FlushFailedFiles(args[2]);
            bool sent = client.UploadMultipleFiles(args[2], args.Skip(3).ToList());
            Console.WriteLine("Backlog sent: " + flushed + ", files sent: " + sent);
            // A missing container, which the library has refused above, is not listed.
            if (client.ListContainers().Contains(args[2]))
            {
                foreach (string file in client.ListFiles(args[2]))
                {
                    Console.WriteLine("  " + file);
                }
            }
            return flushed && sent ? 0 : 1;
        }
    }

    private static T Load<T>(T properties, Dictionary<string, string> settings)
    {
        foreach (var property in typeof(T).GetProperties())
        {
            string value;
            if (settings.TryGetValue(property.Name, out value))
            {
                property.SetValue(properties, Convert.ChangeType(value, property.PropertyType));
            }
        }
        return properties;
    }
}
