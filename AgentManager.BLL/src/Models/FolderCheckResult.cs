/*
 * Outcome of a folder check, as a success flag with explanatory text.
 */
namespace AgentManager.BLL.Models
{
    public class FolderCheckResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }
}
