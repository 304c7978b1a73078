/*
 * Holds one user report's subject, reply email and message text, stored exactly as passed in,
 * without any checks.
 */
namespace LANRAVAN.Logging.Feedback
{
    public class Feedback
    {
        public string Subject { get; }

        public string EmailAddress { get; }

        public string FeedbackMessage { get; }

        public Feedback(string subject, string emailAddress, string feedbackMessage)
        {
            Subject = subject;
            EmailAddress = emailAddress;
            FeedbackMessage = feedbackMessage;
        }
    }
}
