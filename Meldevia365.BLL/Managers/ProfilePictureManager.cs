/*
 * Builds the site's userphoto.aspx URL for an email; a null email becomes an empty accountname.
 */
using System;

namespace Meldevia365.BLL.Managers
{
    public class ProfilePictureManager
    {
        public string GetProfilePictureUrl(string siteUrl, string email)
        {
            return $"{siteUrl}/_layouts/15/userphoto.aspx?size=M&accountname={Uri.EscapeDataString(email ?? "")}";
        }
    }
}
