/*
 * Bundles a token key and decimal customer id with one server snapshot and one plugin snapshot in
 * a single record.
 */
namespace Belnetia.RMM.Metrics.Models
{
    public class AppMetrics
    {
        public string TokenKey { get; set; }
        public decimal CustomerId { get; set; }
        public PridavexServerInfo PridavexServerData { get; set; }
        public PridavexPluginInfo PridavexPluginData { get; set; }
    }
}
