/*
 * Base for entities that talk to a device over Modbus. The constructor takes the hub manager,
 * event manager and logger from the service provider and reads whether the application runs as a
 * reserve-control slave. ReadSettingByMeta reads setting blocks from a transport and decodes them
 * into nested dictionaries keyed by block name and attribute name.
 * SimpleEntityControl.ReadSettings calls it with its own meta and transport.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Models;
using Newtonsoft.Json;
using Sakura.Core.Common.Manager;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.App.Models.Settings;

namespace Sakura.Core.Entity
{
    public abstract class BaseEntity
    {
        #region Зависимости

        protected readonly IServiceProvider ServiceProvider;
        protected readonly HubManager HubManager;
        protected readonly EventManager EventManager;
        protected readonly ILogger<BaseEntity> Logger;
        protected EntityModel EntityModel;

        #endregion
        
        #region Настройки приложения
        
        /// <summary>
        /// True only when ReserveControlSettings is present and its Mode is Slave. In
        /// SimpleEntityControl.Setup this keeps the first UpdateSettingCommand from being queued.
        /// </summary>
        protected readonly bool IsReserveControl;

        #endregion
        
        #region Конструкторы

        public BaseEntity(EntityModel entityModel, IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            HubManager = serviceProvider.GetService<HubManager>();
            EventManager = serviceProvider.GetService<EventManager>();
            Logger = serviceProvider.GetService<ILogger<BaseEntity>>();
            EntityModel = entityModel;
            
            var appSettings = serviceProvider.GetService<IOptions<AppSettings>>();
            // The null-conditional makes missing ReserveControlSettings count as not slave, so
            // IsReserveControl is false.
            IsReserveControl = appSettings.Value.ReserveControlSettings?.Mode == ReserveControlMode.Slave;
        }

        #endregion

        #region Служебные методы

        /// <summary>
        /// Читает настройку по метаданным до настройки.
        /// </summary>
        /// <param name="transport">Транспорт.</param>
        /// <returns>Метаданные с проставленными значениями.</returns>
        protected Dictionary<string, object> ReadSettingByMeta(List<ConfigurationSettingMetaBlock> meta, IModbusTransport transport)
        {
            var result = new Dictionary<string, object>();

            foreach (var block in meta)
            {
                // System blocks are skipped, so the result has no key for them.
                if (block.UsedFor == UsedFor.System)
                    continue;

                // A multiple block makes one register read for each entry of OffsetBlocks, and
                // every read is decoded with the same attribute layout. For example, OffsetBlocks
                // [100, 120] with SizeBlock 10 reads 10 registers at 100, then 10 at 120, and
                // yields a list of two dictionaries in that order.
                if (block.IsMultipleBlock)
                {
                    var blocks = new List<Dictionary<string, object>>();
                    foreach (var offset in block.OffsetBlocks)
                    {
                        var registers = transport.ReadRegisters(offset, block.SizeBlock);
                        var dict = new Dictionary<string, object>();
                        foreach (var attr in block.Attributes)
                        {
                            // attr.Offset is counted from the start of the registers read for this
                            // block, not from an absolute address.
                            dict[attr.Name] = ModbusRegisterHelper.RegisterToFieldType(ref registers, attr.Offset, attr.Type);
                        }

                        blocks.Add(dict);
                    }

                    // A later block with the same Name overwrites the earlier entry.
                    result[block.Name] = blocks;
                }
                else
                {
                    // Only the first entry of OffsetBlocks is read for a single block.
                    var registers = transport.ReadRegisters(block.OffsetBlocks[0], block.SizeBlock);
                    var dict = new Dictionary<string, object>();
                    foreach (var attr in block.Attributes)
                    {
                        dict[attr.Name] = ModbusRegisterHelper.RegisterToFieldType(ref registers, attr.Offset, attr.Type);
                    }

                    result[block.Name] = dict;
                }
            }
            
            return result;
        }
        
        #endregion
    }
}
