/*
 * Plain user record; DisplayName holds the site user's Title when Utilities fills it.
 */
namespace Meldevia365.BLL.Models
{
    public class MeldeviaUser
    {
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string PictureUrl { get; set; }
    }
}
