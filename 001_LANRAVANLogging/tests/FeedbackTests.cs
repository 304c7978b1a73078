/*
 * Tests the logging library end to end. Each test builds a container the way a host does, points
 * it at a loopback listener on a free port, and takes the posted JSON bodies from a shared
 * blocking collection. The offline folder is unique to each test instance and is deleted by
 * Dispose. The later tests cut sending short and check that unsent reports are saved to that
 * folder, replayed in order on the next start, and that old files are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Autofac;
using FeedbackServer;
using LANRAVAN.Infrastructure.Settings;
using LANRAVAN.Logging;
using LANRAVAN.Logging.Feedback;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LoggingTests
{
    public class FeedbackTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID-named folder
        /// and never sees another test's offline files.
        /// </summary>
        private readonly string _offlinePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// Filled from the listener's thread and drained by Single, which waits up to ten seconds
        /// for each body.
        /// </summary>
        private readonly BlockingCollection<JObject> _received = new BlockingCollection<JObject>();

        public void Dispose()
        {
            // Directory.Delete throws on a missing path, and a test that saves nothing never
            // creates the folder.
            if (Directory.Exists(_offlinePath))
            {
                Directory.Delete(_offlinePath, true);
            }
        }

        [Fact]
        public void FeedbackIsPostedWithItsFields()
        {
            var url = FreeUrl();
            using (Listen(url))
            {
                var service = Build(url).Resolve<FeedbackService>();
                service.SendFeedback(new Feedback("Subject", "user@example.com", "Message"));
                // The assertion at the end expects SendFeedback to throw InvalidOperationException
                // once Wait has returned.
                service.Wait(5000);

                var data = Single();
                Assert.Equal("Subject", (string) data["Subject"]);
                Assert.Equal("user@example.com", (string) data["CustomerEmailAddress"]);
                Assert.Equal("Message", (string) data["Feedback"]);
                Assert.Equal("Feedback", (string) data["FeedbackType"]);
                // VIP, Product and 1.2 come from TestUserSettings and TestAppInfo, which reach the
                // service through the module's type arguments.
                Assert.Equal("VIP", (string) data["VIPCode"]);
                Assert.Equal("Product", (string) data["Product"]);
                Assert.Equal("1.2", (string) data["ProductVersion"]);
                Assert.Throws<InvalidOperationException>(() => service.SendFeedback(new Feedback("Late", null, null)));
            }
        }

        [Fact]
        public void CrashReportWithoutFeedbackHasPlaceholdersHostAndException()
        {
            var url = FreeUrl();
            using (Listen(url))
            {
                var service = Build(url).Resolve<FeedbackService>();
                var exception = new InvalidOperationException("Boom");
                // With null feedback, the subject and e-mail are expected to be a single space,
                // and Feedback to be that space, a newline, "Host: " with the process name, a
                // newline and the exception's ToString.
                service.SendCrashFeedback(exception, null);
                service.Wait(5000);

                var data = Single();
                Assert.Equal(" ", (string) data["Subject"]);
                Assert.Equal(" ", (string) data["CustomerEmailAddress"]);
                Assert.Equal("Bug", (string) data["FeedbackType"]);
                var host = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                Assert.Equal(" " + Environment.NewLine + "Host: " + host + Environment.NewLine + exception, (string) data["Feedback"]);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task HandledExceptionReportCarriesTheInnerException()
        {
            var url = FreeUrl();
            using (Listen(url))
            {
                var inner = new ArgumentException("Inner");
                // The description becomes the subject, and Feedback carries the inner exception's
                // text rather than the wrapper's.
                await Build(url).Resolve<FeedbackServiceClient>().SendHandledExceptionData(new Exception("Outer", inner), "Description");

                var data = Single();
                Assert.Equal("Description", (string) data["Subject"]);
                Assert.Equal("Bug", (string) data["FeedbackType"]);
                Assert.Equal(inner.ToString(), (string) data["Feedback"]);
                Assert.Equal("VIP", (string) data["VIPCode"]);
            }
        }

        [Fact]
        public void UnsentReportsAreSavedOnDisposeAndReplayedInOrderOnTheNextStart()
        {
            // Accepts connections and never answers, so the first report stays in flight.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the operating system pick a free port, which is read back into the URL.
            silent.Start();
            var service = Build($"http://127.0.0.1:{((IPEndPoint) silent.LocalEndpoint).Port}/").Resolve<FeedbackService>();
            service.SendFeedback(new Feedback("First", "a@example.com", "One"));
            service.SendCrashFeedback(new InvalidOperationException("Two"), new Feedback("Second", "b@example.com", "Message two"));
            // Disposing while the first report waits for an answer is expected to leave both
            // reports on disk in a single .ofl1 file.
            service.DisposeClient();
            silent.Stop();

            var file = Assert.Single(Directory.GetFiles(_offlinePath, "*.ofl1"));

            var url = FreeUrl();
            using (Listen(url))
            {
                // Nothing is sent here; resolving the service is enough to replay the saved file,
                // and the bodies must arrive in the order they were queued.
                Build(url).Resolve<FeedbackService>();

                var first = Single();
                var second = Single();
                Assert.Equal("First", (string) first["Subject"]);
                Assert.Equal("One", (string) first["Feedback"]);
                Assert.Equal("Second", (string) second["Subject"]);
                Assert.StartsWith("Message two" + Environment.NewLine + "Host: ", (string) second["Feedback"]);
                Assert.Contains("Two", (string) second["Feedback"]);
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void ReportThatTheEndpointRefusesIsSavedOnDispose()
        {
            var url = FreeUrl();
            // The callback records the body before it throws, so Single still sees the post and
            // the listener answers 500.
            using (new FeedbackListener(url, body => { _received.Add(JObject.Parse(body)); throw new InvalidOperationException("Refused"); }))
            {
                var service = Build(url).Resolve<FeedbackService>();
                service.SendFeedback(new Feedback("Refused", null, "Kept"));
                Single();
                // A post that got a 500 answer is expected to count as unsent and be saved at
                // disposal.
                service.DisposeClient();
            }

            Assert.Single(Directory.GetFiles(_offlinePath, "*.ofl1"));
        }

        [Fact]
        public void OfflineFileOlderThanSevenDaysIsDeletedWithoutReplay()
        {
            // The no-op handler only serves to put "old" on disk; Shutdown leaves it as the single
            // .ofl1 file.
            var saved = new RequestQueue<string>(_offlinePath, (payload, age) => { });
            saved.Post("old");
            saved.Shutdown();
            var file = Assert.Single(Directory.GetFiles(_offlinePath, "*.ofl1"));
            // Eight days back is past the seven-day limit named in the test.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-8));

            var processed = new BlockingCollection<string>();
            var queue = new RequestQueue<string>(_offlinePath, (payload, age) => processed.Add(payload));
            queue.Startup(true);
            // SpinUntil returns false after five seconds without throwing, so the Assert below
            // carries the failure.
            SpinWait.SpinUntil(() => !File.Exists(file), 5000);
            Assert.False(File.Exists(file));

            // A replayed entry would have been queued before the file was deleted, so ahead of this one.
            queue.Post("new");
            Assert.True(processed.TryTake(out var first, 5000));
            Assert.Equal("new", first);
        }

        private FeedbackListener Listen(string url)
        {
            // A body that is not JSON makes JObject.Parse throw, so the listener answers 500.
            return new FeedbackListener(url, body => _received.Add(JObject.Parse(body)));
        }

        private JObject Single()
        {
            Assert.True(_received.TryTake(out var data, 10000), "nothing was posted");
            return data;
        }

        private IContainer Build(string url)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new LoggingModule<TestUserSettings, TestAppSettings, TestAppInfo>());
            // Registered after the module, so by Autofac's default this later registration is the
            // IAppSettings that gets resolved, carrying the test's URL and folder.
            builder.RegisterInstance(new TestAppSettings { PostFeedbackUrl = url, OfflineRequestCachePath = _offlinePath }).As<IAppSettings>();
            return builder.Build();
        }

        private static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            // The trailing slash is required, because HttpListener only accepts prefixes that end
            // in "/".
            return $"http://127.0.0.1:{port}/feedback/";
        }

        public class TestUserSettings : IUserSettings
        {
            public string VIPCode => "VIP";
        }

        public class TestAppSettings : IAppSettings
        {
            public string PostFeedbackUrl { get; set; }

            public string OfflineRequestCachePath { get; set; }
        }

        public class TestAppInfo : ApplicationInfo
        {
            public TestAppInfo()
            {
                Platform = "Test";
                ProductName = "Product";
                ApplicationVersion = "1.2";
            }
        }
    }
}
