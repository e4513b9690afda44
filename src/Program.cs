/*
 * Starts the web service by registering a SQLite-backed Identity store, a CORS policy, JWT bearer
 * validation and controllers, then building the app, creating the schema and serving requests. The
 * connection string and the signing key both come from configuration, so tests can swap the
 * database file while signing with the key the server checks.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using authws.Data;
using authws.Models.Entities;

namespace authws
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var configuration = builder.Configuration;

            builder.Services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(configuration.GetConnectionString("DefaultConnection")));
            builder.Services.AddIdentityCore<AppUser>().AddEntityFrameworkStores<ApplicationDbContext>();
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddCors(options => options.AddPolicy("SiteCorsPolicy", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                // Only the signature, checked against the UTF-8 bytes of Jwt:Key, and the token
                // lifetime are validated, so tokens with no issuer or audience still pass.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"])),
                    ValidateIssuer = false,
                    ValidateAudience = false
                };
            });
            builder.Services.AddControllers();

            var app = builder.Build();
            // The context is registered as scoped, so a scope is opened to resolve it, and
            // EnsureCreated builds the tables only when the database has none.
            using (var scope = app.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
            }
            app.UseCors();
            app.MapControllers();
            app.Run();
        }
    }
}
