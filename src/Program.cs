using Microsoft.Extensions.Logging;

namespace CipherJSON
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Disposing the factory flushes the console logger before the process ends.
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            var encoder = new SettingsEncoder(loggerFactory.CreateLogger<SettingsEncoder>());
            return encoder.ReadAndEncode(args);
        }
    }
}
