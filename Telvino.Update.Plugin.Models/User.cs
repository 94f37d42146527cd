/*
 * Holds a user's contact, location, role and Revit details as plain strings, all set once in the
 * constructor except TermsAccepted.
 */
namespace Telvino.Update.Plugin.Models
{
    public class User
    {
        /// <summary>
        /// ActivationDate and TermsAccepted are kept as raw strings; nothing here parses or checks
        /// them.
        /// </summary>
        public User(string name, string company, string email, string phone, string region, string channel, string country, string role, string revitVersion, string uniqueAutodeskCode, string activationDate, string id = null, string termsAccepted = null)
        {
            this.Name = name;
            this.Company = company;
            this.Email = email;
            this.Phone = phone;
            this.Region = region;
            this.Channel = channel;
            this.Country = country;
            this.Role = role;
            this.ActivationDate = activationDate;
            this.RevitVersion = revitVersion;
            this.UniqueAutodeskCode = uniqueAutodeskCode;

            // id and TermsAccepted are optional; a null argument leaves the property at its
            // default null.
            if (id != null)
            {
                this.id = id;
            }
            if (termsAccepted != null)
            {
                this.TermsAccepted = termsAccepted;
            }
        }

        public string Name { get; private set; }

        public string Company { get; private set; }

        public string Email { get; private set; }

        public string Phone { get; private set; }

        public string Region { get; private set; }

        public string Channel { get; private set; }

        public string Country { get; private set; }

        public string Role { get; private set; }

        public string ActivationDate { get; private set; }

        public string RevitVersion { get; private set; }

        public string UniqueAutodeskCode { get; private set; }

        public string id { get; private set; }

        /// <summary>
        /// Only this property has a public setter, so it can be updated after the object is built.
        /// </summary>
        public string TermsAccepted { get; set; }
    }
}
