// Stand-in for the LicenseApi licence client (an outside library that cannot be had here).
// It stands in for a licence server and so always refuses: the program runs as the demo.
using System.Text;

namespace LicenseApi
{
    /// <summary>
    /// Licence state of the tool. Names that the program's files use for one state are equal values.
    /// </summary>
    public enum ToolVersion
    {
        FREE = 0,
        Demo = FREE,
        TRIAL = 1,
        Expired = 2,
        PRO = 3,
        Licensed = PRO,
        Full = PRO
    }

    /// <summary>
    /// Licence state of a module. Invalid and Expired are one state, DemoExpired and Trial another.
    /// </summary>
    public enum ModuleStatus
    {
        Demo = 0,
        Active = 1,
        Invalid = 2,
        Expired = Invalid,
        DemoExpired = 3,
        Trial = DemoExpired
    }

    public enum PricingType
    {
        general = 0,
        Standard = general
    }

    public sealed class SubscriptionRequestModel
    {
        public int ModuleIndex { get; init; }
        public string ModelName { get; init; } = string.Empty;
        public PricingType pricingType { get; init; }
    }

    /// <summary>
    /// Licence client for one tool. With no licence server, every activation is refused and the
    /// status is always the unlicensed demo.
    /// </summary>
    public sealed class LicenseController
    {
        private const string RefusedMessage = "License activation was refused: the license server cannot be reached.";
        private readonly int m_toolId;
        private readonly string m_toolName;

        public LicenseController(int toolId, string toolName)
        {
            m_toolId = toolId;
            m_toolName = toolName ?? string.Empty;
        }

        public ToolVersion GetLicenceStatus(int checkInterval)
        {
            return ToolVersion.Demo;
        }

        public ModuleStatus GetModuleStatus(int moduleId, string moduleName)
        {
            return ModuleStatus.Demo;
        }

        public bool ActivateLicenseByKey(string key, int moduleId, out string message)
        {
            message = RefusedMessage;
            return false;
        }

        public bool ActivateLicense(string licenseFilePath, out string message)
        {
            message = RefusedMessage;
            return false;
        }

        /// <summary>
        /// Writes a licence request file for the requested modules into the user's documents
        /// folder and returns its path.
        /// </summary>
        public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> requests)
        {
            var text = new StringBuilder();
            text.AppendLine("ToolId=" + m_toolId);
            text.AppendLine("ToolName=" + m_toolName);
            text.AppendLine("MachineName=" + Environment.MachineName);
            text.AppendLine("RequestDate=" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            foreach (SubscriptionRequestModel request in requests ?? new List<SubscriptionRequestModel>())
            {
                text.AppendLine("Module=" + request.ModuleIndex + ";" + request.ModelName + ";" + request.pricingType);
            }

            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.GetTempPath();
            }

            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, m_toolName.Replace(' ', '_') + "_LicenseRequest_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".req");
            File.WriteAllText(path, text.ToString());
            return path;
        }
    }
}
