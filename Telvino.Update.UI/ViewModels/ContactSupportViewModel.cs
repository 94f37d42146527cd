/*
 * Exposes support-contact lists from Authorization to a WPF view and picks one contact to display.
 * Setting ProjectCountry switches the US and UK selectors' visibility. Setting the country, state
 * or postal area each reruns UpdateContact. For the United States it matches a contact by city,
 * for the United Kingdom by state, and otherwise it uses the "Default" region. The chosen
 * contact's manager, phone and e-mail go into read-only properties, with change notifications
 * raised by hand.
 */
#nullable disable
using Telvino.Update.Activation;
using Prism.Mvvm;
using System.Linq;
using System.Windows;

namespace Telvino.Update.UI.ViewModels
{
    internal class ContactSupportViewModel : BindableBase
    {
        public string[] Countries
        {
            get
            {
                // Each read queries Authorization.Countries again, and only entries with
                // isAvailable set contribute a name.
                return (from c in Authorization.Countries
                       where c.isAvailable
                       select c.name.ToString()).Cast<string>().ToArray();
            }
        }

        public dynamic[] Contacts
        {
            get
            {
                return Authorization.Contacts.ToArray();
            }
        }

        public string[] States
        {
            get
            {
                // Values come from the city field of "NORTH AMERICA" contacts, sorted
                // alphabetically, because UpdateContact matches a selection back by city.
                return (from c in Contacts
                        where c.countryGroup == "NORTH AMERICA"
                        select c.city.ToString()).Cast<string>().OrderBy(c => c).ToArray();
            }
        }

        public string[] UKPostalAreas
        {
            get
            {
                // UK postal areas are read from each contact's state field, which is also the
                // field UpdateContact matches on.
                return (from c in Contacts
                       where c.region == "United Kingdom"
                       select c.state.ToString()).Cast<string>().OrderBy(c => c).ToArray();
            }
        }

        private string _projectState;
        public string ProjectState
        {
            get { return _projectState; }
            set
            {
                _projectState = value;
                UpdateContact();
            }
        }

        private string _uKPostalArea;
        public string UKPostalArea
        {
            get { return _uKPostalArea; }
            set
            {
                _uKPostalArea = value;
                UpdateContact();
            }
        }

        private void UpdateContact()
        {
            dynamic contact = null;
            switch (ProjectCountry)
            {
                case "United States":
                    // With no state chosen, contact stays null and the dash placeholders show; if
                    // two contacts share a city, the first one wins.
                    contact = ProjectState == null ? null : Contacts.FirstOrDefault(c => c.city == ProjectState);
                    break;
                case "United Kingdom":
                    contact = UKPostalArea == null ? null : Contacts.FirstOrDefault(c => c.state == UKPostalArea);
                    break;
                default:
                    // Every other country value, including the null country at construction, falls
                    // back to the contact whose region is "Default".
                    contact = Contacts?.FirstOrDefault(c => c.region == "Default");
                    break;
            }
            // A failed match resets all three fields to dashes rather than keeping the previous
            // contact's details.
            Manager = contact == null ? "-----------" : contact.manager;
            PhoneNumber = contact == null ? "-----------" : contact.phoneNumber;
            EMail = contact == null ? "-----------" : contact.eMail;
            // The setters are private auto-properties that raise nothing, so the view only
            // refreshes through these calls.
            RaisePropertyChanged("Manager");
            RaisePropertyChanged("PhoneNumber");
            RaisePropertyChanged("EMail");
        }

        private string _projectCountry;
        public string ProjectCountry
        {
            get { return _projectCountry; }
            set
            {
                _projectCountry = value;
                // Only the matching selector becomes visible; Hidden still reserves its layout
                // space, unlike Collapsed.
                USVisibility = value == "United States" ? Visibility.Visible : Visibility.Hidden;
                UKVisibility = value == "United Kingdom" ? Visibility.Visible : Visibility.Hidden;
                UpdateContact();
            }
        }

        public Visibility _uKVisibility = Visibility.Hidden;
        public Visibility UKVisibility 
        { 
            get { return _uKVisibility; } 
            set { SetProperty(ref _uKVisibility, value); }
        }

        public Visibility _uSVisibility = Visibility.Hidden;
        public Visibility USVisibility
        {
            get { return _uSVisibility; }
            set { SetProperty(ref _uSVisibility, value); }
        }

        public string Manager { get; private set; } = "-----------";
        public string PhoneNumber { get; private set; } = "-----------";
        public string EMail { get; private set; } = "-----------";

        public ContactSupportViewModel()
        {
            string[] countries = (from c in Authorization.Countries
                                  where c.isAvailable
                                  select c.name.ToString()).Cast<string>().ToArray();
            object[] contacts = Authorization.Contacts.ToArray();
            // Runs the lookup once so the default-region contact fills the fields before any
            // country is picked.
            UpdateContact();
        }
    }
}
