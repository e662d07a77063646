/*
 * Manages user accounts: it checks logins against stored password hashes, locks out repeated
 * failures, enforces password expiry, strength and reuse rules, and creates, edits and
 * soft-deletes both ordinary users and the users tied to REST integrations. Reads go through the
 * user, password-history and event repositories, and settings are read from the options on every
 * call. Audit events go to the event manager with Current as the actor, so SetCurrentUser should
 * run before mutating calls. Failed logins are recorded as events, and later Login calls count
 * those events to decide on lockout.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Models;
using Sakura.Modules.Shift.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Sakura.Modules.Glossary.User.Services;

public class UserManagerService
{
    private IUserRepository userRepository;
    private IUserPasswordHistoryRepository userPasswordHistoryRepository;
    private IEventRepository eventRepository;
    private ShiftManager _shiftManager;
    private EventManager eventManagerService;

    /// <summary>
    /// Settings are read through Value at each use rather than copied here, so each check uses
    /// whatever the options hold at that moment.
    /// </summary>
    private IWritableOptions<AppSettings> options;
    /// <summary>
    /// This is the actor id passed to audit events. It stays null until SetCurrentUser finds an
    /// actual user, and those events then carry a null actor.
    /// </summary>
    public UserModel Current { get; protected set; }

    /// <summary>
    /// Each required symbol type maps to a lookahead that scans the whole password for one
    /// character of its class. Because lookaheads consume nothing, they can be joined in any order.
    /// </summary>
    private readonly Dictionary<UserPasswordSymbolTypes, string> _mapPasswordSymbolTypeToRegexpParts =
        new()
        {
            { UserPasswordSymbolTypes.UpperLetter, "(?=.*[A-Z])" },
            { UserPasswordSymbolTypes.LowerLetter, "(?=.*[a-z])" },
            { UserPasswordSymbolTypes.Digit, "(?=.*[0-9])" },
            { UserPasswordSymbolTypes.Special, "(?=.*[^a-zA-Z0-9])" }
        };
    public UserManagerService(ShiftManager shiftManager,
        EventManager eventManagerService,
        IWritableOptions<AppSettings> options,
        IUserRepository userRepository,
        IUserPasswordHistoryRepository userPasswordHistoryRepository, IEventRepository eventRepository)
    {
        _shiftManager = shiftManager;
        this.eventManagerService = eventManagerService;
        this.options = options;
        this.userRepository = userRepository;
        this.userPasswordHistoryRepository = userPasswordHistoryRepository;
        this.eventRepository = eventRepository;
    }


    public async Task SetCurrentUser(int id)
    {
        // Yields null when the id does not exist or the user is not actual, which clears Current.
        Current = await userRepository.GetAsQueryable().Where(u => u.Id == id && u.IsActual).FirstOrDefaultAsync();
    }

    public async Task<UserModel> Login(string name, string password)
    {
        // Only the first actual user with this name is used in the steps that follow.
        var users = await userRepository.GetAsync(u => u.Name == name && u.IsActual);
        if (users.Count == 0)
        {
            return null;
        }

        var numberOfFailedLoginAttempts = options.Value.UserSettings?.NumberOfFailedLoginAttempts;
        // A null setting makes this lifted comparison false, so lockout is skipped when it is
        // unset or not positive.
        if (numberOfFailedLoginAttempts > 0)
        {
            var lastSuccessLogin = await eventRepository.GetAsQueryable()
                .OrderByDescending(u => u.Time)
                .FirstOrDefaultAsync(u=>u.Action == EventAction.Login && u.UserId == users[0].Id);
            // The failure window starts at whichever is later: the last successful login or now
            // minus BlockingTime. For example, with a 15-minute blocking time and a success 5
            // minutes ago, only failures from the last 5 minutes count.
            var timeLastSuccessLogin = DateTimeOffset.Now.AddMinutes(-options.Value.UserSettings.BlockingTime);
            if (lastSuccessLogin!=null && lastSuccessLogin.Time > timeLastSuccessLogin)
            {
                timeLastSuccessLogin = lastSuccessLogin.Time;
            }
            var failedLogin = await eventRepository.GetAsync(u=>u.Action == EventAction.FailedLogin && u.UserId == users[0].Id && u.Time > timeLastSuccessLogin);
            // This check comes before the password is compared, so even a correct password is
            // refused once the limit is reached inside the window.
            if (failedLogin.Count >= options.Value.UserSettings.NumberOfFailedLoginAttempts)
            {
                throw new MaxFailedLoginAttemptsException();
            }
        }

        if (users[0].Password != GetHash(password))
        {
            // This recorded failure is what the lockout count above reads on later attempts.
            eventManagerService.Add(EventAction.FailedLogin, null, users[0].Id, users[0].Id);
            return null;
        }

        var lastChangePassword = await userPasswordHistoryRepository.GetAsQueryable()
            .OrderByDescending(u => u.Created)
            .FirstOrDefaultAsync(u => u.User == users[0]);
        // A user with no password-history row is treated as expired. CreateAsync writes no such
        // row, so a newly created user cannot log in until UpdatePasswordAsync sets a password.
        if (lastChangePassword == null)
        {
            throw new PasswordExpiredException();
        }

        var frequency = options.Value.UserSettings?.PasswordChangeFrequency;
        // For example, with a frequency of 90, a last change 91 days ago is older than now minus
        // 90 days and throws. A null or zero frequency disables this check.
        if (frequency > 0 && lastChangePassword.Created < DateTimeOffset.Now.AddDays(-frequency.Value))
        {
            throw new PasswordExpiredException();
        }
        
        return users[0];
    }

    public async Task<UserModel> FindAccountAsync(string name, string password)
    {
        // This only verifies the credentials: it applies no lockout, expiry check or failure
        // event.
        var users = await userRepository.GetAsync(u => u.Name == name && u.IsActual && u.Password == GetHash(password));

        if (users.Count == 0) return null;
        return users[0];
    }

    public async Task<UserModel> CreateAsync(UserModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException("Name");
        }

        if (string.IsNullOrEmpty(data.Password))
        {
            throw new ArgumentException("Password");
        }
        
        if (data.Roles == null || data.Roles.Length == 0)
        {
            throw new ArgumentException("Roles");
        }

        // Users linked to a REST integration are created only through CreateIntegrationAsync.
        if (data.RestIntegrationId != null)
        {
            throw new ArgumentException("RestIntegrationId");
        }

        // Names must be unique across every user the repository returns, using an ordinal
        // comparison.
        var existUserName = await userRepository.GetAsync(u => string.Compare(u.Name, data.Name)==0);
        if (existUserName.Count != 0)
        {
            throw new ObjectNotUniqueException();
        }     

        var item = new UserModel
        {
            ExternalId = data.ExternalId,
            IntegrationId = data.IntegrationId,
            AccessCardId = data.AccessCardId,
            Name = data.Name,
            LastName = data.LastName,
            FirstName = data.FirstName,
            SecondName = data.SecondName,
            Position = data.Position,
            PowerOfAttorney = data.PowerOfAttorney,
            Password = GetHash(data.Password),
            IsActual = data.IsActual,
            Roles = data.Roles,
            Created = DateTimeOffset.Now,
            Synchronized = data.ExternalId == null ? null : data.Synchronized
        };

        item = await userRepository.CreateAsync(item);
        eventManagerService.Add(EventAction.AddUser, item, Current?.Id, item.Id);

        return item;
    }
    /// <summary>
    /// Builds a service user for an integration. It gets all four roles and a hash of 32 random
    /// bytes encoded as Base64, which is never returned, so nobody can log in with that password.
    /// No audit event is recorded.
    /// </summary>
    public async Task<UserModel> CreateIntegrationAsync(IntegrationModel integration)
    {
        if (integration == null)
        {
            throw new ArgumentNullException(nameof(integration));
        }
        
        var user = new UserModel
        {
            Name = "Интеграция " + integration.Description,
            Password = GetHash(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))),
            Roles = new[]
            {
                UserRole.Administrator,
                UserRole.Operator,
                UserRole.Storekeeper,
                UserRole.Witness
            },
            IsActual = true,
            RestIntegrationId = integration.Id,
            Created = DateTimeOffset.Now
        };
        var result = await userRepository.CreateAsync(user);
        return result;
    }
    
    public async Task<UserModel> UpdateIntegrationAsync(IntegrationModel integration)
    {
        if (integration == null)
        {
            throw new ArgumentNullException(nameof(integration));
        }
        
        // Only REST API integrations have a linked user to update.
        if (integration.Type != IntegrationType.RestApi)
        {
            throw new ArgumentException("Type");
        }
        
        var item = await userRepository.GetAsMinimalQueryable()
            .Where(u => u.RestIntegrationId == integration.Id)
            .FirstOrDefaultAsync();
        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        // The user's active state follows the integration's active state.
        item.IsActual = integration.IsActual;
        item.Updated = DateTimeOffset.Now;
        item = await userRepository.UpdateAsync(item);
        return item;
    }

    public async Task<UserModel> UpdateAsync(int id, UserModel user)
    {
        if (user == null || string.IsNullOrEmpty(user.Name) || user.Roles == null || user.Roles.Length == 0)
        {
            throw new ArgumentException();
        }

        var entity = await userRepository.GetAsync(id);
        if (entity == null)
        {
            throw new ObjectNotFoundException();
        }
        
        // Integration users can be changed only through UpdateIntegrationAsync.
        if (entity.RestIntegrationId != null)
        {
            throw new AccessDeniedException();
        }

        // Excludes this user itself, so saving an unchanged name is allowed.
        var existUserName = await userRepository.GetAsync(u => u.Name == user.Name && u.Id != id);
        if (existUserName.Count != 0)
        {
            throw new ObjectNotUniqueException();
        }

        // Password, ExternalId and IntegrationId are left unchanged here. Passwords change only
        // through UpdatePasswordAsync.
        entity.AccessCardId = user.AccessCardId;
        entity.Name = user.Name;
        entity.LastName = user.LastName;
        entity.FirstName = user.FirstName;
        entity.SecondName = user.SecondName;
        entity.Position = user.Position;
        entity.PowerOfAttorney = user.PowerOfAttorney;
        entity.Roles = user.Roles;
        entity.IsActual = user.IsActual;
        entity.Updated = DateTimeOffset.Now;
        entity.Synchronized = entity.ExternalId == null ? null : user.Synchronized; 
        entity = await userRepository.UpdateAsync(entity);
        eventManagerService.Add(EventAction.UpdateUser, entity, Current?.Id, entity.Id);

        return entity;
    }

    public async Task<UserModel> UpdatePasswordAsync(string username, string password, string newPassword)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(newPassword))
        {
            throw new ArgumentException();
        }

        // Finds the user by name and current password hash. There is no IsActual filter, and a
        // mismatch is reported as not found.
        var user = await userRepository.GetAsQueryable()
            .FirstOrDefaultAsync(u => u.Name == username && u.Password == GetHash(password));
        if (user == null)
        {
            throw new ObjectNotFoundException();
        }

        user = await UpdatePasswordAsync(user, newPassword);
        return user;
    }
    
    public async Task<UserModel> UpdatePasswordAsync(int id, string newPassword)
    {
        // Only null is rejected here; an empty string goes on to the length rules in the shared
        // overload.
        if (newPassword == null)
        {
            throw new ArgumentException();
        }

        var user = await userRepository.GetAsync(id);
        user = await UpdatePasswordAsync(user, newPassword);
        return user;
    }
    
    /// <summary>
    /// Shared path for every password change. It checks length, required symbol types and reuse
    /// against the kept history, then saves the new hash, adds a history row and logs an event.
    /// </summary>
    public async Task<UserModel> UpdatePasswordAsync(UserModel user, string newPassword)
    {
        if (user == null)
        {
            throw new ObjectNotFoundException();
        }

        if (user.RestIntegrationId != null)
        {
            throw new AccessDeniedException();
        }

        var minPasswordLength = options.Value.UserSettings?.MinPasswordLength;
        // If UserSettings is null the lifted comparison is false, so no minimum length applies.
        if (minPasswordLength > 0 && options.Value.UserSettings.MinPasswordLength > newPassword.Length)
        {
            throw new EasyPasswordException(options.Value.UserSettings.MinPasswordLength,options.Value.UserSettings.MaxPasswordLength,options.Value.UserSettings.PasswordSymbolRequired);
        }
        
        var maxPasswordLength = options.Value.UserSettings?.MaxPasswordLength;
        if (maxPasswordLength > 0 && options.Value.UserSettings.MaxPasswordLength < newPassword.Length)
        {
            throw new EasyPasswordException(options.Value.UserSettings.MinPasswordLength,options.Value.UserSettings.MaxPasswordLength,options.Value.UserSettings.PasswordSymbolRequired);
        }
        
        if (options.Value.UserSettings?.PasswordSymbolRequired?.Length > 0)
        {
            var partsRegexp =
                _mapPasswordSymbolTypeToRegexpParts.Where(u => options.Value.UserSettings.PasswordSymbolRequired.Contains(u.Key)).Select(u=>u.Value);
            // For example, requiring UpperLetter and Digit gives ^(?=.*[A-Z])(?=.*[0-9])\S*.
            // "Abc1" matches, and "abc1" fails because it has no capital.
            Regex regEx = new Regex("^" + string.Join("", partsRegexp) + @"\S*");
            if (!regEx.IsMatch(newPassword))
            {
                throw new EasyPasswordException(options.Value.UserSettings.MinPasswordLength,
                    options.Value.UserSettings.MaxPasswordLength, options.Value.UserSettings.PasswordSymbolRequired);
            }
        }

        var passwordHistory = await userPasswordHistoryRepository.GetAsQueryable()
            .Where(u => u.User == user)
            .OrderBy(u => u.Created)
            .ToListAsync();
        

        // Trims the history so that, with the new row, exactly NumberOfPasswordVersionsStored
        // remain. For example, with 3 stored and 3 present, it deletes the oldest one, keeps 2,
        // and the new row makes 3.
        if (options.Value.UserSettings?.NumberOfPasswordVersionsStored <= passwordHistory.Count())
        {
            var historyForDelete = passwordHistory.Take(
                passwordHistory.Count() - options.Value.UserSettings.NumberOfPasswordVersionsStored + 1);
            passwordHistory =
                passwordHistory.TakeLast(options.Value.UserSettings.NumberOfPasswordVersionsStored - 1).ToList();
            await userPasswordHistoryRepository.DeleteRangeAsync(historyForDelete);
        }

        var hash = GetHash(newPassword);

        // Reuse is checked only against the kept entries, so a password dropped during trimming
        // may be used again.
        if (passwordHistory.Any(u => u.Password == hash))
        {
            throw new PasswordHasAlreadyBeenUsedException();
        }


        user.Password = hash;
        user.Updated = DateTimeOffset.Now;
        user = await userRepository.UpdateAsync(user);
        
        // The history row is written after the user update, and Login reads its Created date for
        // expiry.
        await userPasswordHistoryRepository.CreateAsync(new UserPasswordHistoryModel()
        {
            User = user,
            Password = user.Password,
            Created = DateTimeOffset.Now
        });
        eventManagerService.Add(EventAction.UpdateUserPassword, user, Current?.Id, user.Id);
        return user;
    }

    public async Task<UserModel> DeleteAsync(int id)
    {
        // A user cannot delete the account that is currently acting.
        if (Current?.Id == id)
        {
            throw new InvalidOperationException();
        }

        var user = await userRepository.GetAsync(id);
        if (user == null)
        {
            throw new ObjectNotFoundException();
        }

        if (user.RestIntegrationId != null)
        {
            throw new AccessDeniedException();
        }

        var operatorShift = _shiftManager.OperatorShift;
        var witnessShift = _shiftManager.WitnessShift;
        // A user holding the open operator or witness shift cannot be deleted.
        if (operatorShift?.UserId == id || witnessShift?.UserId == id)
        {
            throw new ShiftAlreadyOpenException();
        }

        // Soft delete: the row stays and gets a Deleted timestamp.
        user.Deleted = DateTimeOffset.Now;
        await userRepository.UpdateAsync(user);
        eventManagerService.Add(EventAction.DeleteUser, user, Current?.Id, user.Id);

        return user;
    }
    
    /// <summary>
    /// Soft-deletes the user linked to an integration without logging an audit event.
    /// </summary>
    public async Task DeleteIntegrationAsync(int integrationId)
    {
        var item = await userRepository.GetAsMinimalQueryable()
            .Where(u => u.RestIntegrationId == integrationId)
            .FirstOrDefaultAsync();
        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        item.Deleted = DateTimeOffset.Now;
        await userRepository.UpdateAsync(item);
    }


    /// <summary>
    /// The hash input is a fixed prefix, then the source, then the decimal sum of both lengths. It
    /// is hashed as UTF-8 with MD5 and written as uppercase hex, two characters per byte, so every
    /// result is 32 characters. Stored passwords and login checks both depend on this exact format.
    /// </summary>
    private string GetHash(string source)
    {
        using MD5 md5 = MD5.Create();

        var salt = "jane_doe@mail.example";
        var source1 = $"{salt}{source}{salt.Length + source.Length}";
        byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(source1));

        var sBuilder = new StringBuilder();

        foreach (var value in data)
        {
            sBuilder.Append(string.Format(CultureInfo.InvariantCulture, "{0:X2}", value));
        }

        return sBuilder.ToString();
    }   
}
