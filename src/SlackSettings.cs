/*
 * Bound from the SlackSettings configuration section; any value missing from the section keeps the
 * default set here.
 */
namespace ExtensionsCore
{
    public class SlackSettings
    {
        public bool EnableSlack { get; set; } = true;

        public bool UseProxySettings { get; set; }

        public string Hook { get; set; } =
            "https://hooks.slack.com/services/XXXXXXXXX/XXXXXXXXX/XXXXXXXXXXXXXXXXXXXXXXXX";

        public string ClientId { get; set; } = "Unkown";
    }
}
