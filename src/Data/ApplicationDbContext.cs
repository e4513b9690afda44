/*
 * Gives Entity Framework the Identity user tables keyed on AppUser, plus a Customers table, stored
 * through whatever options the caller passes in.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using authws.Models.Entities;

namespace authws.Data
{
    public class ApplicationDbContext : IdentityDbContext<AppUser>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public DbSet<Customer> Customers { get; set; }
    }
}
