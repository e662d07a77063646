/*
 * Caching wrapper over another Modbus transport that lets several callers register named register
 * blocks and read them back by token. Registered blocks that sit next to each other and share a
 * read function are merged into groups, so one device request fills every block in the group. A
 * read returns the cached buffer while it is younger than the block's polling period and otherwise
 * refreshes it from the device. One lock guards all block bookkeeping, and the groups are rebuilt
 * after every append or removal. The other transport methods pass straight through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sakura.Core.Unit.UniversalFilling;

namespace Sakura.Core.Unit.Common.Transport.Modbus
{
    public class ModbusBlockTransport : IModbusTransport
    {
        private readonly int _pollingRate;

        private readonly IModbusTransport _transport;
        private List<BlockItem> _blocks;
        /// <summary>
        /// Maps each block that belongs to a multi-block group to that group; blocks that are read
        /// alone are absent.
        /// </summary>
        private Dictionary<BlockItem, GroupBlockItem> _groups;

        private readonly object _syncObject = new object();

        private readonly ushort _maxPacketReadSize;

        public ModbusBlockTransport(IModbusTransport originalTransport, int pollingRate, ushort maxPacketReadSize = 50)
        {
            _pollingRate = pollingRate;
            _transport = originalTransport;
            _maxPacketReadSize = maxPacketReadSize != 0 ? maxPacketReadSize : (ushort)50;
            _blocks = new List<BlockItem>();
            _groups = new Dictionary<BlockItem, GroupBlockItem>();
        }

        /// <summary>
        /// Blocks are found later by token reference together with name, so callers must pass the
        /// same token object to ReadBlock and RemoveBlock. Adding the same token and name twice
        /// keeps both, and ReadBlock finds the first.
        /// </summary>
        public void AppendBlock(object token, string blockName, ushort addr, ushort numberOfPoints, float ratioPollingRate = 1, ModbusReadFunction? readFunction = null)
        {
            lock (_syncObject)
            {
                // The buffer is allocated here at full length because grouped reads copy into it
                // rather than replace it. The polling rate is the base rate times the ratio, for
                // example 1000 ms times 0.5 gives 500 ms.
                var blockItem = new BlockItem
                {
                    Token = token,
                    BlockName = blockName,
                    Address = addr,
                    NumberOfPoints = numberOfPoints,
                    Buffer = new ushort[numberOfPoints],
                    PollingRate = Convert.ToInt32(_pollingRate * ratioPollingRate),
                    ReadFunction = readFunction
                };

                _blocks.Add(blockItem);
                // Пересоздаем группы
                CreateGroups();
            }
        }

        public void RemoveBlock(object token)
        {
            lock (_syncObject)
            {
                // Drops every block with this token, compared by reference, whatever its name.
                _blocks = _blocks.Where(u => u.Token != token).ToList();
                // Пересоздаем группы
                CreateGroups();
            }
        }

        /// <summary>
        /// Throws ArgumentException when no block matches. Otherwise it returns the block's own
        /// buffer array, not a copy.
        /// </summary>
        public ushort[] ReadBlock(object token, string blockName)
        {
            lock (_syncObject)
            {
                var blockItem = _blocks.FirstOrDefault(u => u.Token == token && u.BlockName == blockName);
                if (blockItem == null)
                    throw new ArgumentException(null, nameof(blockName));

                // Cache hit: a buffer younger than the block's polling period is returned without
                // touching the device.
                if (blockItem.Buffer != null && (DateTime.Now.Subtract(blockItem.LastSync) < TimeSpan.FromMilliseconds(blockItem.PollingRate)))
                {
                    // первое условие - чтобы не обращаться лишний раз, если уже берем с группы, второе - чтобы данные не были устаревшими и быстро отклик устройств
                    return blockItem.Buffer;
                }

                // Если часть блока поставлена в группу
                if (_groups.TryGetValue(blockItem, out var group))
                {
                    // One request covers the whole group. Each member's slice is copied into its
                    // own buffer and time-stamped, so its siblings are also served from cache
                    // until their own periods run out.
                    var groupData = ReadRegisters(group.Address, group.NumberOfPoints, group.ReadFunction);
                    foreach (var block in group.BlockItems)
                    {
                        // The slice starts at the block's offset inside the group; for example, a
                        // block at address 111 in a group starting at 100 is copied from index 11.
                        Array.Copy(groupData, block.Address - group.Address, block.Buffer, 0, block.NumberOfPoints);
                        block.LastSync = DateTime.Now;
                    }

                    return blockItem.Buffer;
                }
                // Если нет группы
                blockItem.Buffer = ReadRegisters(blockItem.Address, blockItem.NumberOfPoints, blockItem.ReadFunction);
                blockItem.LastSync = DateTime.Now;

                return blockItem.Buffer;
            }
        }

        /// <summary>
        /// Rebuilds _groups from scratch. Blocks are split by read function, sorted by address and
        /// scanned in order. A run is extended while the next block starts exactly at the run's end
        /// or one register past it, and while the run stays under the maximum packet size.
        /// </summary>
        private void CreateGroups()
        {
            _groups = new Dictionary<BlockItem, GroupBlockItem>();
            if (_blocks.Count == 0) return;

            // Blocks with different read functions never share a request; a null read function
            // forms its own set.
            var blocksByFunc = _blocks.GroupBy(u => u.ReadFunction).ToList();
            foreach (var blockLstItem in blocksByFunc)
            {
                var blocks = blockLstItem.OrderBy(u => u.Address).ToList();
                var groupBlockItem = new GroupBlockItem
                {
                    Address = blocks[0].Address,
                    NumberOfPoints = blocks[0].NumberOfPoints,
                    BlockItems = new List<BlockItem> { blocks[0] },
                    ReadFunction = blocks[0].ReadFunction
                };

                for (int b = 1; b < blocks.Count; b++)
                {
                    var blockItem = blocks[b];
                    // lastPacket is the first address after the current run. A block that starts
                    // inside the run fails the address test and opens a new run.
                    int lastPacket = groupBlockItem.Address + groupBlockItem.NumberOfPoints;
                    // This is how many registers the run grows by, including any one-register gap.
                    // A run at 100 of 10 registers and a block at 111 of 5 registers give 111 -
                    // 110 + 5 = 6, so the run becomes 16 registers.
                    ushort packetSize = (ushort)(blockItem.Address - lastPacket + blockItem.NumberOfPoints);
                    // объединяем в группу если размер пакета будет менее максимального
                    // проверка на наложение или отсутствие пустот
                    if ((groupBlockItem.NumberOfPoints + packetSize < _maxPacketReadSize) && (blockItem.Address >= lastPacket) && (blockItem.Address <= lastPacket + 1))
                    {
                        groupBlockItem.NumberOfPoints += packetSize;
                        groupBlockItem.BlockItems.Add(blockItem);
                    }
                    else
                    {
                        // сохраняем созданную группу если она содержит более 1-го блока
                        if (groupBlockItem.BlockItems.Count > 1)
                        {
                            // A run is stored only when it holds more than one block; a lone block
                            // stays out of _groups and is read by itself.
                            foreach (var g in groupBlockItem.BlockItems)
                            {
                                _groups.Add(g, groupBlockItem);
                            }
                        }
                        // и создаем новую
                        groupBlockItem = new GroupBlockItem
                        {
                            Address = blockItem.Address,
                            NumberOfPoints = blockItem.NumberOfPoints,
                            BlockItems = new List<BlockItem> { blockItem },
                            ReadFunction = blockItem.ReadFunction
                        };
                    }
                }

                // если в последней созданной группе больше одной таблицы
                if (groupBlockItem.BlockItems.Count > 1)
                {
                    // The last run of each read-function set is stored under the same rule.
                    foreach (var g in groupBlockItem.BlockItems)
                    {
                        _groups.Add(g, groupBlockItem);
                    }
                }
            }
        }

        /// <summary>
        /// Открыть транспорт
        /// </summary>
        public void Open()
        {
            // Open, Close and GetState act on the wrapped transport directly.
            _transport.Open();
        }

        /// <summary>
        /// Закрыть транспорт
        /// </summary>
        public void Close()
        {
            _transport.Close();
        }

        /// <summary>
        /// Состояние транспорта
        /// </summary>
        public TransportState GetState()
        {
            return _transport.GetState();
        }
        #region Запись
        /// <summary>
        /// Записать одиночный регистр
        /// </summary>
        /// <param name="addr">Адрес регистра</param>
        /// <param name="data">Данные</param>
        public void WriteRegister(ushort addr, ushort data)
        {
            // Writes go straight to the device and do not update or invalidate any cached block
            // buffer.
            _transport.WriteRegister(addr, data);
        }

        /// <summary>
        /// Записать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="data">Данные</param>
        public void WriteRegisters(ushort addr, ushort[] data)
        {
            _transport.WriteRegisters(addr, data);
        }

        /// <summary>
        /// Записать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="data">Данные</param>
        public void WriteRegisters(ushort addr, byte[] data)
        {
            _transport.WriteRegisters(addr, data);
        }
        #endregion

        #region Чтение
        /// <summary>
        /// Прочитать одиночный регистр
        /// </summary>
        /// <param name="addr">Адрес регистра</param>
        /// <returns>Данные</returns>
        public ushort ReadRegister(ushort addr)
        {
            return _transport.ReadRegister(addr);
        }

        /// <summary>
        /// Прочитать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="numberOfPoints">Количество</param>
        /// <returns>Данные</returns>
        public ushort[] ReadRegisters(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            // Direct reads bypass the block cache and the groups entirely.
            return _transport.ReadRegisters(addr, numberOfPoints, readFunction);
        }

        /// <summary>
        /// Прочитать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="numberOfPoints">Количество</param>
        /// <returns>Данные</returns>
        public bool[] ReadCoils(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            return _transport.ReadCoils(addr, numberOfPoints, readFunction);
        }
        #endregion
    }
}
