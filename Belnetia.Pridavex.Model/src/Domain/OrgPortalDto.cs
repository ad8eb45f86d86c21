/*
 * Carries an org id and name, portal and site ids as strings, and integer auto-install and
 * install-type codes.
 */
namespace Belnetia.Pridavex.Model.Domain
{
    public class OrgPortalDto
    {
        public string orgId { get; set; }

        public string orgName { get; set; }

        public string PortalId { get; set; }

        public string siteId { get; set; }

        public int autoInstall { get; set; }

        public int installType { get; set; }
    }
}
