/*
 * Maps one template record from JSON and supplies a shared entry that stands for typing a message
 * by hand; ToString gives Name for list display.
 */
using Newtonsoft.Json;

namespace SmsExcelAddin.Models
{
    public class TemplateInfo
    {
        /// <summary>
        /// Only Name is set on this entry, so its Message, TemplateId and SenderId stay null.
        /// </summary>
        public static readonly TemplateInfo CustomOption = new TemplateInfo
        {
            Name = "Custom (enter manually)",
            IsCustomOption = true
        };

        [JsonProperty("Sno")]
        public string Sno { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Message")]
        public string Message { get; set; }

        /// <summary>
        /// These names must match the incoming JSON exactly, including the underscore in
        /// "Template_id" and the space in "Gen on".
        /// </summary>
        [JsonProperty("Template_id")]
        public string TemplateId { get; set; }

        [JsonProperty("Senderid")]
        public string SenderId { get; set; }

        [JsonProperty("Gen on")]
        public string GeneratedOn { get; set; }

        public bool IsCustomOption { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
