/*
 * Severity scale for feedback, from success through warning to error.
 */
namespace Pelmemex.Blackberry.Helpers
{
    public enum FeedbackType
    {
        Ok,
        Warning,
        Error
    }
}
