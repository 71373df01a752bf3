/*
 * Carries the outcome of a repair: either success with the repaired path and parsed header, or
 * failure with a message. Each factory sets every property in one initializer and falls back to a
 * failed result if construction throws.
 */
namespace IxsaTra.Models
{
    public sealed class PstRepairResult
    {
        public bool IsSuccess { get; init; }

        public string RepairedPstPath { get; init; } =
            string.Empty;

        public string ErrorMessage { get; init; } =
            string.Empty;

        /// <summary>
        /// Has no default; CreateFailed sets it to null, so callers must check IsSuccess or null
        /// before using it.
        /// </summary>
        public PstHeader Header { get; init; }

        public static PstRepairResult CreateSuccess(
            string repairedPath,
            PstHeader header)
        {
            try
            {
                // repairedPath is stored as given, so passing null leaves RepairedPstPath null
                // despite its empty default.
                return new PstRepairResult
                {
                    IsSuccess = true,
                    RepairedPstPath = repairedPath,
                    Header = header,
                    ErrorMessage = string.Empty
                };
            }
            catch
            {
                // In the fallback, RepairedPstPath keeps its empty default and Header stays null.
                return new PstRepairResult
                {
                    IsSuccess = false,
                    ErrorMessage =
                        "Unable to create repair result."
                };
            }
        }

        public static PstRepairResult CreateFailed(
            string message)
        {
            try
            {
                // A null message is replaced with a generic text, so ErrorMessage is never null on
                // this path.
                return new PstRepairResult
                {
                    IsSuccess = false,
                    RepairedPstPath = string.Empty,
                    Header = null,
                    ErrorMessage =
                        message ?? "PST repair failed."
                };
            }
            catch
            {
                return new PstRepairResult
                {
                    IsSuccess = false,
                    ErrorMessage = "PST repair failed."
                };
            }
        }
    }
}
