// Example host for the SSF controller plug-ins, doing the SSF service's part: it makes the result
// cache, creates the controller named on the command line with the parameter string, calls Run,
// and prints the cached scan as JSON each time it changes until it reaches 100.
// usage: SsfHost <AclmController|ProductDetectionController|IdentificationController> "<Name=value&...>"
// Exit code: 0 a result, 1 an error, 2 no such controller or a bad parameter string.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using IXVEVO.SSF.Common;
using IXVEVO.SSF.Controllers.Aclm;
using IXVEVO.SSF.Controllers.ProductDetection;

internal static class Program
{
    private static int Main(string[] args)
    {
        Type type = new[] { typeof(AclmController), typeof(ProductDetectionController) }
            .SelectMany(t => t.Assembly.GetTypes()).FirstOrDefault(t => t.Name == args[0]);
        ICache<ScanResult> cache = new InMemoryCache<ScanResult>();
        object controller;
        try
        {
            controller = Activator.CreateInstance(type, args[1], cache, null);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Cannot create " + args[0] + ": " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
            return 2;
        }
        type.GetMethod("Run").Invoke(controller, null);

        string key = (string)type.GetProperty("Key").GetValue(controller);
        string last = null;
        for (ScanResult scan = null; scan == null || scan.Percent < 100; Thread.Sleep(200))
        {
            scan = cache.Get(key);
            if (scan == null)
            {
                continue;
            }
            string json = new JavaScriptSerializer().Serialize(new { scan.Percent, scan.Result, Error = scan.Error == null ? null : scan.Error.Message });
            if (json != last)
            {
                Console.WriteLine(json);
                last = json;
            }
            if (scan.Percent >= 100)
            {
                return scan.Error == null ? 0 : 1;
            }
        }
        return 0;
    }
}
