using System;
using System.Collections.Generic;
using Sakura.Core.Unit;
using Sakura.Core.Unit.UniversalFilling;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Core.Factories
{
    /// <summary>
    /// Фабрика юнитов.
    /// </summary>
    public static class UnitFactory
    {
        /// <summary>
        /// Создать юнит.
        /// </summary>
        /// <param name="unitModel">Модель юнита, полученная из БД.</param>
        /// <param name="entities">Последние данные об энтити.</param>
        /// <param name="serviceProvider">Провайдер сервисов.</param>
        /// <returns>Возвращает юнит.</returns>
        public static SourceUnit CreateSourceUnit(UnitModel unitModel, IEnumerable<EntityModel> entities, IServiceProvider serviceProvider) =>
            unitModel.Type switch
            {
                UnitType.UniversalFillingUnit => new UniversalFillingUnit(unitModel, entities, serviceProvider),
                _ => null
            };
    }
}
