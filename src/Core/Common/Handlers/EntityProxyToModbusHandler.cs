/*
 * Relays entity updates to a Modbus device and caches the latest outgoing task for each ASN id.
 * When an update carries raw register data, it appends three 15-register blocks for the car
 * number, trailer number and driver name, then writes everything for that entity id. The task
 * comes from the memory cache, which operation-created events fill for one hour and end-of-filling
 * events clear. On a cache miss the task is read from the repository and cached for one minute,
 * and the entity id serves as the ASN cache key.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Sakura.Core.Dto;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Integration.Managers;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Core.Common.Handlers;

public class EntityProxyToModbusHandler : IHubHandler<EntityUpdatedDto>,
    IHubHandler<AsnCreateOperationDto>,
    IHubHandler<AsnEndFillingDto>
{
    private readonly IMemoryCache _memoryCache;
    private readonly ITaskOutRepository _taskOutRepository;
    private readonly IntegrationModbusManager _integrationModbusManager;

    public EntityProxyToModbusHandler(IMemoryCache memoryCache, ITaskOutRepository taskOutRepository,
        IntegrationModbusManager integrationModbusManager)
    {
        _memoryCache = memoryCache;
        _taskOutRepository = taskOutRepository;
        _integrationModbusManager = integrationModbusManager;
    }

    public async Task Handle(EntityUpdatedDto payload)
    {
        // Updates without raw register data are not forwarded at all.
        if (payload.RawPayload is null)
        {
            return;
        }

        var operation = await GetInfoForDriverAndCard(payload.Entity.Id);
        var carData = operation?.Car?.Number is not null ? GetRegisters(operation.Car.Number) : GetEmptyRegisters();
        var trailerData = operation?.Car?.TrailerNumber is not null
            ? GetRegisters(operation.Car.TrailerNumber)
            : GetEmptyRegisters();
        var driverData = operation?.Driver?.Name is not null ? GetRegisters(operation.Driver.Name) : GetEmptyRegisters();
        var data = payload.RawPayload
            .Concat(carData)
            .Concat(trailerData)
            .Concat(driverData)
            .ToArray();

        _integrationModbusManager.WriteData(payload.Entity.Id, data);
    }

    public Task Handle(AsnCreateOperationDto payload)
    {
        // Payloads that are not a TaskOutModel are ignored.
        if (payload.Payload is not TaskOutModel operation)
        {
            return Task.CompletedTask;
        }

        // Any earlier entry for this ASN is dropped before the new operation is stored for one
        // hour.
        _memoryCache.TryGetValue(payload.Asn.Id, out TaskOutModel cachedOperation);
        if (cachedOperation is not null)
        {
            _memoryCache.Remove(payload.Asn.Id);
        }

        _memoryCache.Set(payload.Asn.Id, value: operation,
            new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromHours(1)));
        return Task.CompletedTask;
    }

    public Task Handle(AsnEndFillingDto payload)
    {
        _memoryCache.TryGetValue(payload.Asn.Id, out TaskOutModel cachedOperation);
        if (cachedOperation is not null)
        {
            _memoryCache.Remove(payload.Asn.Id);
        }

        return Task.CompletedTask;
    }

    private async Task<TaskOutModel> GetInfoForDriverAndCard(int asnId)
    {
        _memoryCache.TryGetValue(asnId, out TaskOutModel cachedOperation);
        if (cachedOperation is not null)
        {
            return cachedOperation;
        }

        var operation = await _taskOutRepository.GetLastOperation(asnId);
        // An ASN with no last operation gets an empty model, which is cached as well, so empty
        // blocks are written and the repository is not queried again for a minute.
        operation ??= new TaskOutModel();
        _memoryCache.Set(asnId, value: operation,
            new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(1)));


        return operation;
    }

    private ushort[] GetRegisters(string text)
    {
        var registers = GetEmptyRegisters();
        // Fifteen two-byte registers hold 30 bytes, so the text is cut to 30 characters; for
        // example, a 40-character name keeps only its first 30.
        if (text.Length > registers.Length * 2)
        {
            text = text[..(registers.Length * 2)];
        }

        // Code page 1251 gives one byte per character, so at most 30 bytes fill the array, and
        // shorter text leaves the trailing registers zero.
        var bytes = Encoding.GetEncoding(1251).GetBytes(text);
        System.Buffer.BlockCopy(bytes, 0, registers, 0, bytes.Length);

        return registers;
    }

    private ushort[] GetEmptyRegisters()
    {
        return new ushort[15];
    }
}
