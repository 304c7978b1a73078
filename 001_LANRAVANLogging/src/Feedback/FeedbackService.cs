/*
 * Forwards ordinary and crash reports to FeedbackClient, which queues them for background
 * delivery, so both send methods return before anything reaches the network. Wait and
 * DisposeClient pass through to the client's drain and shutdown. Calling Wait first gives pending
 * reports time to go out; DisposeClient then saves whatever is still queued.
 */
using System;
using LANRAVAN.Infrastructure.Settings;

namespace LANRAVAN.Logging.Feedback
{
    public class FeedbackService
    {
        private readonly FeedbackClient _feedbackClient;
      
        private readonly IUserSettings _userSettings;
        
        private readonly ApplicationInfo _applicationInfo;

        private static FeedbackService _instance;

        public FeedbackService(IUserSettings userSettings, ApplicationInfo applicationInfo, FeedbackClient feedbackClient)
        {            
            _userSettings = userSettings;
            _applicationInfo = applicationInfo;            

            _feedbackClient = feedbackClient;
            _instance = this;
        }

        public void SendFeedback(Feedback feedback)
        {
            _feedbackClient.PostFeedback(feedback);
        }

        public void SendCrashFeedback(Exception exception, Feedback feedback)
        {
            _feedbackClient.PostCrashFeedback(feedback, exception);
        }

        public void Wait(int timeoutMs)
        {
            // The null-conditional calls turn these into no-ops when no client was supplied.
            _feedbackClient?.Wait(timeoutMs);
        }

        public void DisposeClient()
        {
            _feedbackClient?.Dispose();
        }
    }
}
