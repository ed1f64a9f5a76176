namespace PeltaVel.ReportViewer.Models
{
    /// <summary>
    /// One saved report in a group's list: its Id and Name.
    /// </summary>
    public class ReportListItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
