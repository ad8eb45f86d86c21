/*
 * Agent row sent to clients, mostly strings, with one computed property: StatusIcon maps the
 * numeric OnlineStatus text to an image file name using the Client.Online values.
 */
using Belnetia.Pridavex.Model.Domain;

namespace Belnetia.Pridavex.Api.Models
{
    public class Agent
    {
        public string AgentGuid { get; set; }
        public string DisplayName { get; set; }
        public string OsType { get; set; }
        public string OsInfo { get; set; }
        public string CurrentUser { get; set; }
        public string OnlineStatus { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string ComputerName { get; set; }
        public string groupId { get; set; }
        public string AgentStatus { get; set; }

        /// <summary>
        /// Returns null when OnlineStatus is null, and an empty string for a number that matches no
        /// listed case.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (OnlineStatus == null) return null;
                var statusIcon = "";
                // int.Parse throws on non-numeric text such as an empty OnlineStatus, so the field
                // must hold digits whenever it is not null.
                switch (int.Parse(OnlineStatus))
                {
                    case (int)Client.Online.Offline:
                        statusIcon = "GrayDot.png";
                        break;
                    case (int)Client.Online.LoggedIn:
                        // Only an empty CurrentUser picks the green dot; a null CurrentUser is not
                        // equal to "" and gets the user icon.
                        statusIcon = CurrentUser == "" ? "GreenDot1.png" : "BlueAgent1.png";
                        break;
                    case (int)Client.Online.Idle:
                        statusIcon = CurrentUser == "" ? "GreenDot1.png" : "YellowAgent1.png";
                        break;
                    case (int)Client.Online.NoActivity:
                        statusIcon = "suspended.png";
                        break;
                    case (int)Client.Online.NoActivity2:
                        statusIcon = "FrontGlobe58.png";
                        break;
                    case (int)Client.Online.NotInstalled:
                        statusIcon = "agentAlarm-Recovery1.png";
                        break;

                }

                return statusIcon;
            }
        }

    }
}
