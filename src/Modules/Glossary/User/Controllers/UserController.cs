/*
 * Exposes users over HTTP under api/User, reading directly from IUserRepository and sending writes
 * to UserManagerService. Responses go through UserWithoutPasswordDto, so they carry no Password.
 * The lists skip users that have a RestIntegrationId. Reads need a signed-in user, while create,
 * update, password change and delete need the Administrator role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Glossary.User.Dto;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Modules.Glossary.User.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class UserController : ControllerBase
    {
        private readonly UserManagerService _userManagerService;
        private readonly IUserRepository _userRepository;

        public UserController(UserManagerService userManagerService, IUserRepository userRepository)
        {
            _userManagerService = userManagerService;
            _userRepository = userRepository;

        }

        /// <summary>
        /// This action has no [Authorize] of its own. It returns only the names of actual users
        /// without a RestIntegrationId, sorted by Name.
        /// </summary>
        [HttpGet("all-user-name")]
        public async Task<IEnumerable<string>> GetAllUserNames()
        {
            var users = await _userRepository.GetAsQueryable()
                .Where(u => u.IsActual && u.RestIntegrationId == null)
                .OrderBy(u => u.Name)
                .Select(u => u.Name)
                .ToListAsync();

            return users;
        }

        [HttpGet]
        [Authorize]
        public async Task<IEnumerable<UserWithoutPasswordDto>> Get()
        {
            // Actual users come first, because true sorts after false and the order is descending;
            // each group is then sorted by Name.
            var users = await _userRepository
                .GetAsQueryable()
                .Where(u => u.RestIntegrationId == null)
                .OrderByDescending(u => u.IsActual)
                .ThenBy(u => u.Name)
                .ToListAsync();

            return users
                .Select(u => new UserWithoutPasswordDto(u));
        }
        
        [HttpGet("{id}")]
        [Authorize]
        public async Task<ActionResult<UserWithoutPasswordDto>> Get(int id)
        {
            var user = await _userRepository.GetAsync(id);

            if (user == null) return NotFound();

            return new UserWithoutPasswordDto(user);
        }

        /// <summary>
        /// The posted UserModel, password included, goes to the service, and only the DTO of the
        /// result is returned.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = nameof(UserRole.Administrator))]
        public async Task<UserWithoutPasswordDto> Post([FromBody] UserModel user) =>
            new UserWithoutPasswordDto(await _userManagerService.CreateAsync(user));

        [HttpPut("{id}")]
        [Authorize(Roles = nameof(UserRole.Administrator))]
        public async Task<UserWithoutPasswordDto> Put(int id, [FromBody] UserModel user) =>
            new UserWithoutPasswordDto(await _userManagerService.UpdateAsync(id, user));

        [HttpPut("{id}/password")]
        [Authorize(Roles = nameof(UserRole.Administrator))]
        public async Task<ActionResult> UpdatePassword(int id, [FromBody] JObject data)
        {
            // The body must be a JSON object with a password key. The value can still be null, and
            // it is passed on as is to UpdatePasswordAsync.
            if (data == null || !data.ContainsKey("password")) return BadRequest();

            await _userManagerService.UpdatePasswordAsync(id, data.Value<string?>("password"));

            return Ok();
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = nameof(UserRole.Administrator))]
        public async Task<ActionResult> Delete(int id)
        {
            await _userManagerService.DeleteAsync(id);

            return NoContent();
        }
    }
}
