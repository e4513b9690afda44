/*
 * Returns a customer's profile fields as an anonymous JSON object. Three actions take a raw JWT
 * from the query string or the request body, validate it with the JwtBearer scheme's
 * TokenValidationParameters, read its "id" claim and load the matching Customer with its Identity.
 * Home skips token validation and reads the "id" claim from the request user captured at
 * construction. In the token-taking actions, any exception becomes a 400 response.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using authws.Models.Entities;
using System.Security.Claims;
using System.Threading.Tasks;
using authws.Data;
using System.IdentityModel.Tokens.Jwt;
using authws.Models;
using Microsoft.AspNetCore.Cors;

namespace authws.Controllers
{
    [Route("api/v1/[controller]")]
    [EnableCors("SiteCorsPolicy")]
    public class DashboardController : Controller
    {
        /// <summary>
        /// Taken from the HttpContext of the request being served when the controller is built;
        /// Home reads its claims later.
        /// </summary>
        private readonly ClaimsPrincipal _caller;
        private readonly ApplicationDbContext _appDbContext;
        private readonly JwtBearerOptions _jwtOptions;

        public DashboardController(UserManager<AppUser> userManager, ApplicationDbContext appDbContext, IHttpContextAccessor httpContextAccessor, IOptionsMonitor<JwtBearerOptions> jwtOptions)
        {
            _caller = httpContextAccessor.HttpContext.User;
            _appDbContext = appDbContext;
            // Gets the named options registered for the JwtBearer scheme, so these actions
            // validate tokens by the same rules as the bearer authentication handler.
            _jwtOptions = jwtOptions.Get(JwtBearerDefaults.AuthenticationScheme);
        }

        // GET api/v1/dashboard/GetUserData
        [HttpGet("GetUser")]
        [Route("/api/v1/dashboard/GetUserData")]
        public async Task<IActionResult> GetUserData([FromQuery]string tokenString)
        {
            // Only null is rejected here; an empty string reaches ValidateToken, which throws, and
            // the caller gets "Token not valid".
            if (tokenString == null)
            {
                return BadRequest("No token given");
            }
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // ValidateToken throws if the signature, lifetime or other configured checks fail;
                // the validated token object is discarded because only the principal's claims are
                // used.
                var principal = tokenHandler.ValidateToken(tokenString, _jwtOptions.TokenValidationParameters, out _);

                // First throws if the token carries no "id" claim; the catch below turns that into
                // the same 400 as a bad signature.
                string userId = principal.Claims.First(claim => claim.Type == "id").Value;
                // SingleAsync throws when zero or several customers match the user id, so a valid
                // token for an unknown user also yields "Token not valid".
                var customer = await _appDbContext.Customers.Include(c => c.Identity).SingleAsync(c => c.Identity.Id == userId);

                return new OkObjectResult(new
                {
                    FirstName = customer.Identity.FirstName,
                    LastName = customer.Identity.LastName,
                    Photo = customer.Identity.PictureUrl,
                    FacebookId = customer.Identity.FacebookId,
                    IdentityId = customer.IdentityId,
                    Location = customer.Location,
                    Locale = customer.Locale,
                    Gender = customer.Gender
                });
            }
            catch(Exception)
            {
                return BadRequest("Token not valid");
            }
        }

        // POST api/v1/dashboard/GetUser
        [HttpPost("GetUser")]
        [Route("/api/v1/dashboard/GetUser")]
        public async Task<IActionResult> GetUser([FromBody] tauth body)
        {
            // A body that binds but has a null tokenString passes this check and fails in
            // ValidateToken, giving "Token not valid" instead of "No token given".
            if (body == null)
            {
                return BadRequest("No token given");
            }

            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var principal = tokenHandler.ValidateToken(body.tokenString, _jwtOptions.TokenValidationParameters, out _);

                string userId = principal.Claims.First(claim => claim.Type == "id").Value;
                var customer = await _appDbContext.Customers.Include(c => c.Identity).SingleAsync(c => c.Identity.Id == userId);

                return new OkObjectResult(new
                {
                    FirstName = customer.Identity.FirstName,
                    LastName = customer.Identity.LastName,
                    Photo = customer.Identity.PictureUrl,
                    FacebookId = customer.Identity.FacebookId,
                    IdentityId = customer.IdentityId,
                    Location = customer.Location,
                    Locale = customer.Locale,
                    Gender = customer.Gender
                });
            }
            catch (Exception)
            {
                return BadRequest("Token not valid");
            }
        }

        // POST api/v1/dashboard/Test1
        [HttpPost("tokenString")]
        [Route("/api/v1/dashboard/Test1")]
        public async Task<IActionResult> Test1([FromQuery]string tokenString)
        {
            // There is no null check here: a missing tokenString makes ValidateToken throw, and
            // the catch reports it as "Token not valid".
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var principal = tokenHandler.ValidateToken(tokenString, _jwtOptions.TokenValidationParameters, out _);

                string userId = principal.Claims.First(claim => claim.Type == "id").Value;
                var customer = await _appDbContext.Customers.Include(c => c.Identity).SingleAsync(c => c.Identity.Id == userId);

                return new OkObjectResult(new
                {
                    FirstName = customer.Identity.FirstName,
                    LastName = customer.Identity.LastName,
                    Photo = customer.Identity.PictureUrl,
                    FacebookId = customer.Identity.FacebookId,
                    IdentityId = customer.IdentityId,
                    Location = customer.Location,
                    Locale = customer.Locale,
                    Gender = customer.Gender
                });
            }
            catch (Exception)
            {
                return BadRequest("Token not valid");
            }
        }

        // GET api/v1/dashboard/Home
        [HttpGet]
        [Route("/api/v1/dashboard/Home")]
        public async Task<IActionResult> Home()
        {
            // Single throws if the caller has no "id" claim or more than one; Home has no catch,
            // so that exception and any from SingleAsync leave the action unhandled.
            var userId = _caller.Claims.Single(c => c.Type == "id");

            var customer = await _appDbContext.Customers.Include(c => c.Identity).SingleAsync(c => c.Identity.Id == userId.Value);

            // The `Identity` object contains all the bits of info that we want to send to the client to populate the home page
            return new OkObjectResult(new
            {
                FirstName = customer.Identity.FirstName,
                LastName = customer.Identity.LastName,
                Photo = customer.Identity.PictureUrl,
                FacebookId = customer.Identity.FacebookId,
                IdentityId = customer.IdentityId,
                Location = customer.Location,
                Locale = customer.Locale,
                Gender = customer.Gender
            });
        }
    }


    /// <summary>
    /// Request body for GetUser; the JSON field tokenString binds to the property of the same name.
    /// </summary>
    public class tauth
    {
        public string tokenString { get; set; }
    }
}
