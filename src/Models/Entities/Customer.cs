/*
 * Stores location, locale and gender for one Identity user, and EF takes IdentityId as the key
 * behind Identity.
 */
namespace authws.Models.Entities
{
    public class Customer
    {
        public int Id { get; set; }
        public string IdentityId { get; set; }
        public AppUser Identity { get; set; }
        public string Location { get; set; }
        public string Locale { get; set; }
        public string Gender { get; set; }
    }
}
