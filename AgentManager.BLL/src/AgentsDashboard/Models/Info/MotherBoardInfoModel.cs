namespace AgentsDashboard.Models.Info
{
    /// <summary>
    /// Classe contenente informazioni sulla scheda madre della macchina
    /// </summary>
    public class MotherBoardInfoModel
    {
        /// <summary>
        /// Plain data holder: every member is a string with no default, so each stays null until
        /// assigned.
        /// </summary>
        public string SerialNumber { get; set; }

        public string Description { get; set; }

        public string Manufacturer { get; set; }

        public string Product { get; set; }

        public string Status { get; set; }
    }
}
