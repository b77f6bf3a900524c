/*
 * Declares one call that records a document scan for billing, with its page and token counts,
 * outcome, error text and model details.
 */
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Billing
{
    public interface IStdbBillingService
    {
        Task LogScanBillingAsync(string docType, string fileName, int pageCount, int tokenCount, bool isSuccess, string errorMessage = null, int promptTokens = 0, int outputAndThinkingTokens = 0, string modelName = null, bool usedGeminiAi = true, string sourceOverride = null);
    }
}
