/*
 * Site record with an access level and deactivation flag, plus a list wrapper whose TotalCount is
 * set separately from the Sites array.
 */
namespace Belnetia.Pridavex.Model.Domain
{
    public class Site
    {
        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public string AccountKeyCode { get; set; }
        public int AccessLevel { get; set; }
        public bool Deactivated { get; set; }
    }

    public class SitesList
    {
        public int TotalCount { get; set; }
        public Site[] Sites { get; set; }
    }     
}   
