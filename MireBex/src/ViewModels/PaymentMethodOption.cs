namespace MireBex.ViewModels
{
    /// <summary>One payment-method button on the dialog.</summary>
    public class PaymentMethodOption
    {
        /// <summary>
        /// This is the method key that ends up in PaymentLine.Method.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string IconKey { get; set; }
    }
}
