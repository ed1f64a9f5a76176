/*
 * Holds one stored report definition: its identity and grouping, the connection it runs against,
 * its SQL text, and its parameter, display, column, ordering and totals settings kept as JSON
 * strings. It also carries audit fields and an execution counter, and it has no behavior of its
 * own.
 */
using System;

namespace PeltaVel.ReportViewer.Data
{
    public class SavedReport
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; }
        public string ReportOpportunityId { get; set; }
        public string OriginalKey { get; set; }
        
        public string ProviderName { get; set; }
        public string ConnectionString { get; set; }
        
        public string SqlText { get; set; } = string.Empty;
        public string ParametersJson { get; set; }  // Parameter definitions
        public bool IsParameterized { get; set; }  // Quick flag
        
        /// <summary>
        /// Rows per page when a caller leaves it unset; the default is 50.
        /// </summary>
        public int PageLength { get; set; } = 50;
        public string DisplaySettingsJson { get; set; }
        public string ColumnConfigsJson { get; set; }
        public string DefaultOrderJson { get; set; }
        public string TotalsConfigJson { get; set; }  // Column totals configuration
        
        public bool ShowTotalsRow { get; set; } = false;
        public bool ShowLegend { get; set; } = false;
        public bool AiGenerated { get; set; } = false;
        
        public string EngineVersion { get; set; } = "1.0.0";
        
        /// <summary>
        /// Both timestamps default to the UTC time at construction, so a new instance reads as
        /// created and modified at the same moment; LastExecutedUtc stays null until set.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
        public DateTime? LastExecutedUtc { get; set; }
        public int ExecutionCount { get; set; } = 0;
        
        public string CreatedBy { get; set; }
        public string GroupName { get; set; }  // For quick filtering
    }
}
