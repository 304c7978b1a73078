// Stand-in for the product's feedback endpoint: prints each posted JSON body on one line.
using System;

namespace FeedbackServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/feedback/";

            using (new FeedbackListener(url, Console.WriteLine))
            {
                Console.WriteLine($"Listening on {url}; press Ctrl+C to stop.");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
