/*
 * Runs the service in memory against a fresh SQLite file seeded with user u1, named Ada, and
 * checks the dashboard endpoints. A token signed with the configured key must return Ada's
 * profile, and one signed with another key must be refused. Missing, unreadable and unknown-user
 * tokens are refused as well.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using authws.Data;
using authws.Models.Entities;
using Xunit;

namespace authws.Tests
{
    public class App : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Reading Services starts the host, which runs Main and creates the schema before the seed
        /// is added; as a class fixture this happens once for all DashboardTests.
        /// </summary>
        public App()
        {
            using (var scope = Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                // Saving the customer also inserts the user, and EF fills IdentityId with u1 from
                // the navigation.
                db.Customers.Add(new Customer { Identity = new AppUser { Id = "u1", FirstName = "Ada" } });
                db.SaveChanges();
            }
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // A new GUID file name per factory gives each run an empty database, and this setting
            // replaces DefaultConnection before the context options read it.
            builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        }
    }

    public class DashboardTests : IClassFixture<App>
    {
        /// <summary>
        /// Ada's profile as it appears in the JSON body, in camelCase, which is the default web
        /// JSON naming.
        /// </summary>
        private const string Profile = "\"firstName\":\"Ada\"";
        /// <summary>
        /// Any key other than Jwt:Key works here, because signatures made with it fail the server's
        /// check.
        /// </summary>
        private const string OtherKey = "another-key-of-at-least-thirty-two-bytes";
        private readonly App _app;
        private readonly HttpClient _client;

        public DashboardTests(App app)
        {
            _app = app;
            _client = app.CreateClient();
        }

        /// <summary>
        /// Mints an HMAC-SHA256 JWT whose only claim is id, valid for an hour and without issuer or
        /// audience. With no key given, it signs with the running app's own Jwt:Key.
        /// </summary>
        private string Token(string id, string key = null)
        {
            key ??= _app.Services.GetRequiredService<IConfiguration>()["Jwt:Key"];
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
            var token = new JwtSecurityToken(claims: new[] { new Claim("id", id) }, expires: DateTime.UtcNow.AddHours(1), signingCredentials: credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// Both the status and a body substring must match, so the right code with the wrong
        /// message still fails.
        /// </summary>
        private static async Task Answers(HttpStatusCode status, string text, HttpResponseMessage response)
        {
            Assert.Equal(status, response.StatusCode);
            Assert.Contains(text, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Unlike the other calls, this one carries the token in the Authorization header rather
        /// than in the query or body.
        /// </summary>
        private Task<HttpResponseMessage> Home(string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/dashboard/Home");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return _client.SendAsync(request);
        }

        [Fact]
        public async Task GetUserData_answers_the_customer_of_the_token()
        {
            await Answers(HttpStatusCode.OK, Profile, await _client.GetAsync("/api/v1/dashboard/GetUserData?tokenString=" + Token("u1")));
            await Answers(HttpStatusCode.BadRequest, "Token not valid", await _client.GetAsync("/api/v1/dashboard/GetUserData?tokenString=" + Token("u1", OtherKey)));
        }

        [Fact]
        public async Task GetUser_answers_the_customer_of_the_token_in_the_body()
        {
            await Answers(HttpStatusCode.OK, Profile, await _client.PostAsJsonAsync("/api/v1/dashboard/GetUser", new { tokenString = Token("u1") }));
            await Answers(HttpStatusCode.BadRequest, "Token not valid", await _client.PostAsJsonAsync("/api/v1/dashboard/GetUser", new { tokenString = Token("u1", OtherKey) }));
        }

        [Fact]
        public async Task Test1_answers_the_customer_of_the_token()
        {
            await Answers(HttpStatusCode.OK, Profile, await _client.PostAsync("/api/v1/dashboard/Test1?tokenString=" + Token("u1"), null));
            await Answers(HttpStatusCode.BadRequest, "Token not valid", await _client.PostAsync("/api/v1/dashboard/Test1?tokenString=" + Token("u1", OtherKey), null));
        }

        [Fact]
        public async Task Missing_unreadable_and_unknown_tokens_are_refused()
        {
            var bad = HttpStatusCode.BadRequest;
            await Answers(bad, "No token given", await _client.GetAsync("/api/v1/dashboard/GetUserData"));
            await Answers(bad, "Token not valid", await _client.GetAsync("/api/v1/dashboard/GetUserData?tokenString=junk"));
            // The signature is valid here, but no customer has the id nobody, and the answer is
            // the same as for a forged token.
            await Answers(bad, "Token not valid", await _client.GetAsync("/api/v1/dashboard/GetUserData?tokenString=" + Token("nobody")));
            await Answers(bad, "No token given", await _client.PostAsync("/api/v1/dashboard/GetUser", JsonContent.Create<object>(null)));
            // Test1 with no token reports an invalid token, not the missing one that GetUserData
            // reports.
            await Answers(bad, "Token not valid", await _client.PostAsync("/api/v1/dashboard/Test1", null));
        }

        [Fact]
        public async Task Home_answers_the_caller_of_a_token_signed_with_the_configured_key_only()
        {
            await Answers(HttpStatusCode.OK, Profile, await Home(Token("u1")));
            // A wrong-key token on Home ends in a server error rather than 400, so only the status
            // is checked.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Home(Token("u1", OtherKey))).StatusCode);
        }
    }
}
