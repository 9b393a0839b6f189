/*
 * Returns the fixed HTML body of the payment confirmation email; it takes no values, so every
 * recipient gets the same text.
 */
namespace DataLayer.EmailTemplatesHTML
{
    public static class PaymentSuccessTemplate
    {
        public static string GetTemplate()
        {
            return "<html><body><h2>Payment successful</h2><p>Thank you, your payment was received and your membership is active.</p></body></html>";
        }
    }
}
