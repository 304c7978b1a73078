/*
 * Builds an Autofac container from LoggingModule with this host's own user settings, app settings
 * and product info, then sends one feedback, one crash report for a thrown exception and one
 * handled-exception report wrapping that exception. The service is given up to five seconds to
 * send before its client is disposed, and the container is disposed after that.
 */
using System;
using System.IO;
using Autofac;
using LANRAVAN.Infrastructure.Settings;
using LANRAVAN.Logging;
using LANRAVAN.Logging.Feedback;

namespace LoggingExample
{
    /// <summary>
    /// A host's part and no more: its own settings classes, the container with LoggingModule, and
    /// one feedback, one crash report and one handled-exception report.
    /// Usage: [subject] [e-mail] [message]; FEEDBACK_URL and FEEDBACK_OFFLINE_PATH set the endpoint
    /// and the offline folder.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = new ContainerBuilder();
            // The three host classes are passed as type arguments, so this is where the example
            // chooses the endpoint, the offline folder, the VIP code and the product fields.
            builder.RegisterModule(new LoggingModule<ExampleUserSettings, ExampleAppSettings, ExampleAppInfo>());

            using (var container = builder.Build())
            {
                var service = container.Resolve<FeedbackService>();
                var client = container.Resolve<FeedbackServiceClient>();

                // Each missing argument falls back to its default: with the single argument "Hi",
                // the subject is "Hi" and the e-mail and message keep their defaults.
                var feedback = new Feedback(Argument(args, 0, "Example subject"), Argument(args, 1, "user@example.com"), Argument(args, 2, "Example message"));
                service.SendFeedback(feedback);

                try
                {
                    throw new InvalidOperationException("Example crash");
                }
                catch (Exception exception)
                {
                    // The crash report reuses the feedback just sent, so its subject, e-mail and
                    // message go out with the exception; the tests expect the message to be
                    // followed by a Host line and the exception text.
                    service.SendCrashFeedback(exception, feedback);
                    try
                    {
                        // GetResult blocks until the task ends and rethrows its own exception
                        // unwrapped, so the catch below prints the failure instead of ending Main.
                        client.SendHandledExceptionData(new Exception("Example wrapper", exception), feedback.Subject).GetAwaiter().GetResult();
                    }
                    catch (Exception sendError)
                    {
                        Console.WriteLine($"Handled-exception report not sent: {sendError.Message}");
                    }
                }

                // The tests show that reports still unsent when DisposeClient runs are written to
                // the offline folder, so this wait gives them a chance to reach the endpoint
                // first.
                service.Wait(5000);
                service.DisposeClient();
            }
        }

        private static string Argument(string[] args, int index, string fallback)
        {
            // Uses the fallback only when args is too short; an empty argument is kept as given.
            return args.Length > index ? args[index] : fallback;
        }
    }

    public class ExampleUserSettings : IUserSettings
    {
        public string VIPCode => "EXAMPLE-VIP";
    }

    public class ExampleAppSettings : IAppSettings
    {
        /// <summary>
        /// The ?? operator replaces only null, so an unset variable gets the loopback default but a
        /// variable set to an empty string is used as is.
        /// </summary>
        public string PostFeedbackUrl => Environment.GetEnvironmentVariable("FEEDBACK_URL") ?? "http://127.0.0.1:5080/feedback/";

        public string OfflineRequestCachePath => Environment.GetEnvironmentVariable("FEEDBACK_OFFLINE_PATH") ?? Path.Combine(Path.GetTempPath(), "LANRAVAN.Logging.Example");
    }

    public class ExampleAppInfo : ApplicationInfo
    {
        public ExampleAppInfo()
        {
            Platform = Environment.OSVersion.Platform.ToString();
            ProductName = "LANRAVAN.Logging.Example";
            // The version comes from the example's own assembly, not from the logging library.
            ApplicationVersion = typeof(Program).Assembly.GetName().Version.ToString();
        }
    }
}
