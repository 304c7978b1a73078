/*
 * Builds JSON payloads for user feedback, crash reports and handled exceptions, and posts each one
 * to the configured feedback URL. Each builder fills a dictionary with its report-specific fields,
 * then SetBasicData appends the same system fields to all of them. SendData posts the dictionary
 * and throws on a network or HTTP failure. Feedback is tagged FeedbackType "Feedback", while crash
 * and handled-exception reports are tagged "Bug".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using LANRAVAN.Infrastructure.Settings;
using LANRAVAN.Infrastructure.Extensions;

namespace LANRAVAN.Logging.Feedback
{
    public class FeedbackServiceClient
    {       
        private readonly IUserSettings _userSettings;
        
        private readonly ApplicationInfo _applicationInfo;        
        
        /// <summary>
        /// The URL is copied once at construction, so this client keeps posting to it for its whole
        /// lifetime.
        /// </summary>
        private string _feedbackUrl;
               
        public FeedbackServiceClient(IAppSettings appSettings, ApplicationInfo applicationInfo, IUserSettings userSettings)
        {            
            _feedbackUrl = appSettings.PostFeedbackUrl;            
            _userSettings = userSettings;
            _applicationInfo = applicationInfo;
        }
        
        /// <summary>
        /// A null feedback argument fails silently while the payload is built; a failed send
        /// reaches the caller.
        /// </summary>
        public async Task SendFeedback(Feedback feedback)
        {
            try
            {                
                await SendData(GetFeedbackData(feedback));
            }
            catch (NullReferenceException)
            {
                // ignored in case no action needed
            }
        }

        public async Task SendCrashFeedback(Exception exception, Feedback feedback = null)
        {           
            // Unlike SendFeedback, this method swallows nothing, so a null exception or a failed
            // post reaches the caller.
            await SendData(GetCrashData(exception, feedback));
        }

        /// <summary>
        /// Sends a handled exception with the description as its subject and an empty customer
        /// email; any failure reaches the caller.
        /// </summary>
        public async Task SendHandledExceptionData(Exception exception, string description)
        {           
            var data = new Dictionary<string, object>
            {
                { "Subject", description },
                { "CustomerEmailAddress", string.Empty },
                { "FeedbackType", "Bug" },
                { "Feedback", GetExceptionData(exception) }
            };
            
            SetBasicData(data);            

            await SendData(data);                
        }

        /// <summary>
        /// A network failure or an error status throws, so callers can tell whether delivery
        /// succeeded.
        /// </summary>
        private async Task SendData(Dictionary<string, object> data)
        {
            // A new HttpClient is created and disposed for every report.
            using (var client = new HttpClient())
            {
                var response = await client.PostAsJsonAsync(_feedbackUrl, data);
                response.EnsureSuccessStatusCode();
            }
        }

        private string GetExceptionData(Exception exception)
        {
            // Only one level is unwrapped: when there is an inner exception, only its text is sent
            // and the outer exception's text is dropped.
            return exception.InnerException == null ? exception.ToString() : exception.InnerException.ToString();
        }

        private Dictionary<string, object> GetFeedbackData(Feedback feedback)
        {
            var data = new Dictionary<string, object>
            {
                { "Feedback", feedback.FeedbackMessage },
                { "Subject", feedback.Subject },
                { "CustomerEmailAddress", feedback.EmailAddress },
                { "FeedbackType", "Feedback" }                
            };

            SetBasicData(data);

            return data;
        }

        private Dictionary<string, object> GetCrashData(Exception exception, Feedback feedback = null)
        {            
            // A null feedback, or a subject that IsNullOrEmpty reports as empty, becomes a single
            // space instead.
            var data = new Dictionary<string, object>
            { 
                { "Feedback", feedback == null ? " " : feedback.FeedbackMessage },
                { "Subject", feedback == null ? " " : (feedback.Subject.IsNullOrEmpty() ? " " : feedback.Subject)},
                { "CustomerEmailAddress",feedback == null ? " " : feedback.EmailAddress },
                { "FeedbackType", "Bug" }
            };

            // Example with null feedback: Feedback becomes " ", then a line "Host: " followed by
            // the process name, then the full exception text on the next line.
            var host = Process.GetCurrentProcess().ProcessName;
            data["Feedback"] += Environment.NewLine + $"Host: {host}";

            var exMessage = exception.ToString();
            if (!string.IsNullOrEmpty(exMessage))
            {
                data["Feedback"] += Environment.NewLine + exMessage;
            }                       

            SetBasicData(data);            

            return data;
        }

        private void SetBasicData(Dictionary<string, object> data)
        {
            // Add throws if a key already exists; none of the three builders set these keys, so
            // adding one of them there would break every send.
            data.Add("VIPCode", _userSettings.VIPCode);
            data.Add("OSVersion", Environment.OSVersion.ToString());
            data.Add("Platform", _applicationInfo.Platform);
            data.Add("Product", _applicationInfo.ProductName);
            data.Add("ProductVersion", _applicationInfo.ApplicationVersion);
            data.Add("SystemInformation", $"is 64 bit: {Environment.Is64BitOperatingSystem}, processors count: {Environment.ProcessorCount}");            
        }
    }
}
