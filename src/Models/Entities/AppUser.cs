/*
 * Adds first and last name, picture address and Facebook id strings to the stored Identity user.
 */
using Microsoft.AspNetCore.Identity;

namespace authws.Models.Entities
{
    public class AppUser : IdentityUser
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PictureUrl { get; set; }
        public string FacebookId { get; set; }
    }
}
