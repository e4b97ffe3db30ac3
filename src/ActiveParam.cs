/*
 * Holds the mail subject, body, attachment folder, recipient and product id.
 */
namespace FeedBack
{
    public struct ActiveParam
    {
        public string subject;
        public string content;
        public string affixPath;
        public string supportEmail;
        public int SystemProductId;
    }
}
