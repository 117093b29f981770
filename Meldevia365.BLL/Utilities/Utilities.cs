using System;
using System.Globalization;
using Meldevia365.BLL.Managers;
using Meldevia365.BLL.Models;
using Microsoft.SharePoint.Client;

namespace Meldevia365.BLL.Utilities
{
    public static class Utilities
    {
        // A page version such as 3.0 is cached for the default time; anything else, such as "undefined", is not cached
        public static TimeSpan GetCacheTimespan(string pageVersion, TimeSpan defaultTimespan)
        {
            return decimal.TryParse(pageVersion, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal version) ? defaultTimespan : TimeSpan.Zero;
        }

        public static MeldeviaUser GetWizdomuser(int lookupId, ClientContext clientContext, ProfilePictureManager profilePictureManager)
        {
            var user = clientContext.Web.SiteUsers.GetById(lookupId);
            clientContext.Load(user);
            clientContext.ExecuteQuery();
            return new MeldeviaUser
            {
                Id = user.Id,
                LoginName = user.LoginName,
                DisplayName = user.Title,
                Email = user.Email,
                PictureUrl = profilePictureManager.GetProfilePictureUrl(clientContext.Url, user.Email)
            };
        }

        // The date of a day-first text such as 31/12/2019, or of the format given; null when it does not parse
        public static DateTime? DateTimeParseUtilities(string text, string format)
        {
            return DateTime.TryParseExact(text, format ?? "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : (DateTime?)null;
        }
    }
}
