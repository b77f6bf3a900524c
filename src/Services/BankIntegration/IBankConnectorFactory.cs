using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.BankIntegration
{
    /// <summary>
    /// Factory pattern to resolve the correct bank connector dynamically based on the enum.
    /// </summary>
    public interface IBankConnectorFactory
    {
        /// <summary>
        /// Returns the connector whose SupportedBank matches bankType.
        /// </summary>
        IBankConnector GetConnector(BankType bankType);
    }
}
