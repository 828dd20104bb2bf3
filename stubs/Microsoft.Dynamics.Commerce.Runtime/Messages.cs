// Stand-in for the Commerce Runtime's changed-products read session.
namespace Microsoft.Dynamics.Commerce.Runtime.Messages
{
    public class ReadChangedProductsSession
    {
        public ReadChangedProductsSession(long startChangeVersion, long nextChangeVersion, int totalNumberOfProducts)
        {
            StartChangeVersion = startChangeVersion;
            NextSynchronizationToken = nextChangeVersion.ToString().ToCharArray();
            TotalNumberOfProducts = totalNumberOfProducts;
        }

        public long StartChangeVersion { get; }
        public char[] NextSynchronizationToken { get; }
        public int TotalNumberOfProducts { get; }
        public int NumberOfProductsRead { get; set; }
        public bool IsEnded { get; set; }

        public void ResetNumberOfProductsRead()
        {
            NumberOfProductsRead = 0;
        }
    }
}
