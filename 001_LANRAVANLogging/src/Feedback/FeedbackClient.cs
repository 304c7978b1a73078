using System;

namespace LANRAVAN.Logging.Feedback
{
    /// <summary>
    /// Wraps a RequestQueue so feedback and crash reports are sent in the background rather than on
    /// the caller's thread.
    /// </summary>
    public class FeedbackClient
    {
        private RequestQueue<FeedbackWithType> _requestQueue;
        
        public FeedbackClient(FeedbackServiceClient client, Infrastructure.Settings.IAppSettings appSettings)
        {            
           // The offset argument is the message's age and is ignored here. The processor waits for
           // the send, so the queue counts a report as done only once it has been posted; a failed
           // post throws, so the queue retries it and Shutdown saves it.
           _requestQueue = new RequestQueue<FeedbackWithType>(appSettings.OfflineRequestCachePath, (feedbackWithType, offsetFromRealTime) =>
           {
               if (feedbackWithType.IsCrash)
               {
                   client.SendCrashFeedback(feedbackWithType.Exception, feedbackWithType.Feedback).GetAwaiter().GetResult();
               }
               else
               {
                   client.SendFeedback(feedbackWithType.Feedback).GetAwaiter().GetResult();
               }
           });           

           // Starts the consumer and also replays offline files saved by an earlier run.
           _requestQueue.Startup(true);
        }
       
        public void PostFeedback(Feedback feedback)
        {
            _requestQueue.Post(new FeedbackWithType(feedback, false));
        }

        public void PostCrashFeedback(Feedback feedback, Exception exception)
        {
            _requestQueue.Post(new FeedbackWithType(feedback, true, exception));
        }

        /// <summary>
        /// Completes adding on the queue, so any Post after this call throws.
        /// </summary>
        public void Wait(int timeoutMs)
        {
            _requestQueue.Wait(timeoutMs);
        }

        /// <summary>
        /// Saves unsent items to the offline store instead of waiting for them to send.
        /// </summary>
        public void Dispose()
        {
            _requestQueue.Shutdown();
        }

        /// <summary>
        /// Queue payload that records which client method to call; Exception is null for plain
        /// feedback.
        /// </summary>
        private class FeedbackWithType
        {
            public FeedbackWithType(Feedback feedback,  bool isCrash, Exception exception = null)
            {
                Feedback = feedback;
                IsCrash = isCrash;
                Exception = exception;
            }

            public Feedback Feedback { get; }

            public bool IsCrash { get; }

            public Exception Exception { get; }
        }
    }
}
