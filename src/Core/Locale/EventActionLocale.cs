/*
 * Turns an EventAction value into a fixed display title, and separately turns that event's stored
 * description into an HTML fragment for display. ToString is a plain lookup from action to text.
 * FormatDescription chooses, for each action, which fields to read from the description (parsed as
 * a JSON object) and how to lay them out with <b> tags. Every field value goes through Get, which
 * walks a dotted path and HTML-encodes the result, so stored text is escaped while the markup
 * written here is not. FormatTimestamp and FormatBoolean build on Get, and no state is kept
 * between calls.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Event.Enums;

namespace Sakura.Core.Locale;

/// <summary>
/// Every member is static and there are no fields, so nothing needs to be constructed or
/// initialized first. The title method and the description method do not depend on each other.
/// </summary>
public class EventActionLocale
{
    /// <summary>
    /// Returns the title for an action without looking at any description. Any enum member without
    /// an arm in the switch falls to the discard arm and comes back as null, so callers must be
    /// ready for a missing title.
    /// </summary>
    public static string ToString(EventAction value)
    {
        // When an action is added to the enum, it needs an arm here for a title. If its
        // description carries data, it also needs an arm in FormatDescription. Several actions
        // have a title here but no arm there, for example AddEntity, UpdateEntity, Login and
        // AddLimit, so they get a title and a null description fragment.
        return value switch
        {
            EventAction.StartedApp => "Сервис АРМ \"Сакура\" запущен",
            EventAction.StopedApp => "Сервис АРМ \"Сакура\" остановлен",
            EventAction.Exception => "Непредвиденная ошибка",

            EventAction.UpdateFillingSetting => "Обновлены настройки по отпуску продукта",
            EventAction.UpdateUserSetting => "Обновлены настройки входа в систему",
            EventAction.UpdateShiftSetting => "Обновлены настройки по смене",
            EventAction.UpdateReserveControlSetting => "Обновлены настройки по резервному управлению",
            EventAction.UpdateMaintenanceSetting => "Обновлены настройки по ТО",
            EventAction.UpdateAppSetting => "Обновлена настройка приложения",
            EventAction.DeleteAppSetting => "Удалена настройка приложения",

            EventAction.CreateBackup => "Создан резервная копия базы данных",
            EventAction.RestoreBackup => "База данных восстановлена из резервной копии",
            EventAction.CreateAutoBackup => "Автоматическое создание резервной копии",

            EventAction.Login => "Выполнен вход",
            EventAction.FailedLogin => "Неудачная попытка входа",
            EventAction.Logout => "Выполнен выход",

            EventAction.OpenShift => "Открыта смена",
            EventAction.CloseShift => "Закрыта смена",

            EventAction.OperationWrittenOff => "Списание операций",

            EventAction.AddUser => "Создание нового пользователя",
            EventAction.UpdateUser => "Обновление пользователя",
            EventAction.UpdateUserPassword => "Изменен пароль пользователя",
            EventAction.DeleteUser => "Удаление пользователя",

            EventAction.AddUnit => "Создание контроллера",
            EventAction.UpdateUnit => "Обновление контроллера",
            EventAction.UpdateUnitState => "Обновление состояния контроллера",
            EventAction.DeleteUnit => "Удаление контроллера",

            EventAction.AddAsn => "Создание ТЗК",
            EventAction.UpdateAsn => "Обновление ТЗК",
            EventAction.UpdateAsnState => "Обновление статуса ТЗК",
            EventAction.UpdateAsnConfig => "Обновление конфигурации ТЗК",
            EventAction.UpdateAsnFuelType => "Обновление типа топлива ТЗК",
            EventAction.UpdateAsnFillingAlgorithm => $"Обновление алгоритма выдачи ТЗК",
            EventAction.UpdateReasonTransferToRepair => "Перевод ТЗК в ремонт",
            EventAction.UpdateAsnLastExternalOperationNumber => "Обновление последней зафиксированной операции",

            EventAction.AddEntity => "Создание оборудования",
            EventAction.UpdateEntity => "Обновление оборудования",
            EventAction.DeleteEntity => "Удаление оборудования",
            EventAction.UpdateEntityMeta => "Обновлена мета оборудования",

            EventAction.AddFillingDocument => "Создан сопроводительный документ",
            EventAction.UpdateFillingDocument => "Обновлен сопроводительный документ",
            EventAction.CloseFillingDocument => "Закрыт сопроводительный документ",

            EventAction.AddVP => "Создан протокол поверки",
            EventAction.UpdateVP => "Обновлен протокол поверки",
            EventAction.CloseVP => "Закрыт протокол поверки",

            EventAction.LinkOperationToDocument => "Операция связана с документов",
            EventAction.UnlinkOperationFromDocument => "Операция отвязана от документа",

            EventAction.AddPartner => "Создан партнер",
            EventAction.UpdatePartner => "Обновлен партнер",
            EventAction.DeletePartner => "Удален партнер",

            EventAction.AddContract => "Создан договор с партнером",
            EventAction.UpdateContract => "Обновлен договор с партнером",
            EventAction.DeleteContract => "Удален договор с партнером",

            EventAction.AddLimit => "Добавлен лимит к договору с партнером",
            EventAction.UpdateLimit => "Обновлен лимит у договора с партнером",
            EventAction.UpdateLimitState => "Обновлено состояние лимита у договора с партнером",
            EventAction.IncreaseLimitVolume => "Увеличен лимит договора с партнером",
            EventAction.DeleteLimit => "Удален лимит из договора с партнером",

            EventAction.AddTemplateReport => "Создание шаблона отчета",
            EventAction.UpdateTemplateReport => "Обновление шаблона отчета",
            EventAction.DeleteTemplateReport => "Удаление шаблона отчета",

            EventAction.AddDocumentType => "Создание вида документа",
            EventAction.UpdateDocumentType => "Обновление вида документа",
            EventAction.DeleteDocumentType => "Удаление вида документа",

            EventAction.AddFuelType => "Создание типа топлива",
            EventAction.UpdateFuelType => "Обновление типа топлива",
            EventAction.DeleteFuelType => "Удаление типа топлива",

            EventAction.AddDriver => "Создание водителя",
            EventAction.UpdateDriver => "Обновление водителя",
            EventAction.DeleteDriver => "Удаление водителя",

            EventAction.AddCar => "Создание машины",
            EventAction.UpdateCar => "Обновление машины",
            EventAction.DeleteCar => "Удаление машины",

            EventAction.AddIntegration => "Создание интеграции",
            EventAction.UpdateIntegration => "Обновление интеграции",
            EventAction.DeleteIntegration => "Удаление интеграции",
            EventAction.StartIntegration => "Запуск интеграции",
            EventAction.StopIntegration => "Остановка интеграции",
            EventAction.ErrorIntegration => "Ошибка в работе интеграции",
            EventAction.SyncItemIntegration => "Синхронизация записи интеграции",

            EventAction.AddDashboard => "Создание окна",
            EventAction.UpdateDashboard => "Обновление окна",
            EventAction.DeleteDashboard => "Удаление окна",

            EventAction.AddInstruction => "Создание инструкции",
            EventAction.UpdateInstruction => "Обновление инструкции",
            EventAction.DeleteInstruction => "Удаление инструкции",

            EventAction.AddAlarmPriority => "Создание приоритета событий",
            EventAction.UpdateAlarmPriority => "Обновление приоритета событий",
            EventAction.DeleteAlarmPriority => "Удаление приоритета событий",

            EventAction.InterceptionEntity => "Перехват управления",
            EventAction.ReleaseControlEntity => "Передано управление",
            EventAction.DeclineExternalInterceptionEntity => "Отказ в передачи управления",

            EventAction.StartAsn => "Запуск ТЗК",
            EventAction.StopAsn => "Остановка ТЗК",
            EventAction.PauseAsn => "Пауза ТЗК",
            EventAction.ContinueAsn => "Продолжение налива ТЗК",
            EventAction.ClearErrorAsn => "Сброс ошибки ТЗК",
            EventAction.SetAsnServiceMode => "У ТЗК установлен сервисный режим",
            EventAction.ResetAsnServiceMode => "У ТЗК сброшен сервисный режим",

            EventAction.SyncSettings => "Сохранение настроек оборудования",
            EventAction.ReadSettings => "Чтение настроек с контроллера",

            EventAction.ToManualMode => "Перевод в ручной режим",
            EventAction.FromManualMode => "Возврат из ручного режима",

            EventAction.AsnChangeState => "Изменение состояния ТЗК",
            EventAction.AsnEndFilling => "Окончание налива ТЗК",
            EventAction.AsnEmptyFilling => $"Фиксация пропущенной операции налива ТЗК",
            EventAction.UnitChangeState => $"Изменение состояния контроллера",
            EventAction.AsnChangedMetrologyParameter => "Изменение метрологического параметра",
            EventAction.AsnChangeErrorCode => "Прерывание ТЗК",
            EventAction.EntitySyncSettings => "Синхронизация настроек оборудования",
            EventAction.EntityChangeMeasurementParameter => "Изменение значения параметра",
            EventAction.AsnSyncFilling => "Синхронизация операции налива ТЗК",
            EventAction.UnitSyncTime => "Синхронизация времени с контроллером",
            EventAction.UnitSwitchTransport => "Переключение канала управления",

            EventAction.CleanerTrends => "Автоматическая очистка таблицы трендов",
            EventAction.CleanerEvents => "Автоматическая очистка таблицы событий",
            EventAction.CleanerEntitySignals => "Автоматическая очистка таблицы сигналов",
            EventAction.CleanerAlarms => "Автоматическая очистка таблицы событий",

            EventAction.MaintenanceDone => "ТО проведено",
            EventAction.MaintenanceRejected => "ТО отклонено",

            EventAction.AlarmOn => "Включение сигнализации по событию",
            EventAction.AlarmReturn => "Возврат не квитированной сигнализации по событию",
            EventAction.AlarmOff => "Отключение сигнализации по событию",
            EventAction.AlarmAck => "Подтверждение события",

            EventAction.AddTrendMeta => "Создание настройки измерения тренда",
            EventAction.UpdateTrendMeta => "Обновление настройки измерения тренда",
            EventAction.DeleteTrendMeta => "Удаление настройки измерения тренда",
            
            EventAction.AddGlossaryMeta => "Создание настройки справочника",
            EventAction.UpdateGlossaryMeta => "Обновление настройки справочника",
            EventAction.DeleteGlossaryMeta => "Удаление настройки справочника",
            
            EventAction.AddGlossaryByMeta => "Создание записи в справочнике",
            EventAction.UpdateGlossaryByMeta => "Обновление записи в справочнике",
            EventAction.DeleteGlossaryByMeta => "Удаление записи в справочнике",

            EventAction.AddSymbol => "Создание символа",
            EventAction.UpdateSymbol => "Обновление символа",
            EventAction.DeleteSymbol => "Удаление символа",

            _ => null,
        };
    }

    /// <summary>
    /// Builds the HTML shown for one event from its description string. Every arm except
    /// CreateBackup treats that string as a JSON object. The result mixes markup written in these
    /// arms with field values from Get, which are HTML-encoded, so a name like a&lt;b shows as text
    /// rather than a tag. Actions without an arm return null. A null or empty description makes
    /// every Get return null, so the arm still produces its fixed text around empty spots. For
    /// example, AddUser with {"name":"Op1"} gives "Пользователь: &lt;b&gt;Op1&lt;/b&gt;", and with
    /// null it gives "Пользователь: &lt;b&gt;&lt;/b&gt;".
    /// </summary>
    public static string? FormatDescription(EventAction value, string? description)
    {
        // Both + concatenation and string interpolation render a null field as an empty string, so
        // a missing key gives empty tags instead of an exception. Dotted keys such as
        // "fuelType.name" or "contract.number" step into nested objects. Each Get call parses the
        // whole description again, so an arm with five fields parses it five times. CreateBackup
        // encodes the raw description without parsing it. OpenShift and CloseShift return the
        // encoded "type" field with no markup. MaintenanceDone and MaintenanceRejected append
        // "period" straight after the label with no space. UnitChangeState hands the encoded state
        // texts to StateUnitLocale.ToString.
        return value switch
        {
            EventAction.CreateBackup => WebUtility.HtmlEncode(description),

            EventAction.UpdateMaintenanceSetting =>
                $"ТО1 = <b>{Get(description, "curr.period1")}</b>, ТО2 = <b>{Get(description, "curr.period2")}</b>, ТО3 = <b>{Get(description, "curr.period3")}</b>",

            EventAction.UpdateAppSetting => "<b>" + Get(description, "code") + "</b>",
            EventAction.DeleteAppSetting => "<b>" + Get(description, "code") + "</b>",

            EventAction.OpenShift => Get(description, "type"),
            EventAction.CloseShift => Get(description, "type"),

            EventAction.AddUser => "Пользователь: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateUser => "Пользователь: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateUserPassword => "Пользователь: <b>" + Get(description, "name") + "</b>",
            EventAction.DeleteUser => "Пользователь: <b>" + Get(description, "name") + "</b>",

            EventAction.AddUnit => "Контроллер: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateUnit => "Контроллер: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateUnitState => $"Контроллер: <b>{Get(description, "name")}</b>. Состояние: <b>{Get(description, "state")}</b>",
            EventAction.DeleteUnit => "Контроллер: <b>" + Get(description, "name") + "</b>",

            EventAction.AddAsn => "ТЗК <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateAsn => "ТЗК <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateAsnState => $"ТЗК <b>{Get(description, "name")}</b>. Статус: <b>{Get(description, "state")}</b>",
            EventAction.UpdateAsnConfig => "ТЗК <b>" + Get(description, "asnName") + "</b>",
            EventAction.UpdateAsnFuelType => $"ТЗК <b>{Get(description, "name")}</b>. Тип топлива <b>{Get(description, "fuelType.name")}</b>",
            EventAction.UpdateAsnFillingAlgorithm => $"ТЗК <b>{Get(description, "name")}</b>. Алгоритм выдачи: <b>{Get(description, "algorithm")}</b>",
            EventAction.UpdateReasonTransferToRepair => $"ТЗК <b>{Get(description, "asn.name")}</b>. Переведен в ремонт по причине: <b>{Get(description, "message")}</b>",
            EventAction.UpdateAsnLastExternalOperationNumber => $"ТЗК <b>{Get(description, "name")}</b>. Последняя операция: <b>{Get(description, "lastExternalNumberOperation")}</b>",

            EventAction.DeleteEntity => "<b>" + Get(description, "name") + "</b>",
            EventAction.UpdateEntityMeta => "<b>" + Get(description, "entityName") + "</b>",

            EventAction.AddFillingDocument => "Сопроводительный документ: <b>" + Get(description, "number") + "</b>",
            EventAction.UpdateFillingDocument => "Сопроводительный документ: <b>" + Get(description, "number") + "</b>",
            EventAction.CloseFillingDocument => "Сопроводительный документ: <b>" + Get(description, "number") + "</b>",

            EventAction.AddVP => "Протокол поверки: <b>" + Get(description, "number") + "</b>",
            EventAction.UpdateVP => "Протокол поверки: <b>" + Get(description, "number") + "</b>",
            EventAction.CloseVP => "Протокол поверки: <b>" + Get(description, "number") + "</b>",

            EventAction.LinkOperationToDocument => $"Документ <b>{Get(description, "documentNumber")}</b> - {Get(description, "asnName")} ({Get(description, "startTime")} - {Get(description, "endTime")})",
            EventAction.UnlinkOperationFromDocument => $"Документ <b>{Get(description, "documentNumber")}</b> - {Get(description, "asnName")} ({Get(description, "startTime")} - {Get(description, "endTime")})",

            EventAction.AddIntegration => $"<b>{Get(description, "type")}</b> ({Get(description, "description")})",
            EventAction.UpdateIntegration => $"<b>{Get(description, "type")}</b> ({Get(description, "description")})",
            EventAction.DeleteIntegration => $"<b>{Get(description, "type")}</b> ({Get(description, "description")})",
            EventAction.StartIntegration => $"<b>{Get(description, "type")}</b> ({Get(description, "description")})",
            EventAction.StopIntegration => $"<b>{Get(description, "type")}</b> ({Get(description, "description")})",
            EventAction.ErrorIntegration => $"<b>{Get(description, "type")}</b> ({Get(description, "description")}). {Get(description, "errorMessage")}",
            EventAction.SyncItemIntegration => $"<b>{Get(description, "type")}</b> ({Get(description, "description")}). {Get(description, "resource")}. Идентификатор внешней системы: <b>{Get(description, "externalId")}</b>. Внутренний идентификатор: <b>{Get(description, "innerId")}</b>",

            EventAction.AddTemplateReport => "Шаблон: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateTemplateReport => "Шаблон: <b>" + Get(description, "name") + "</b>",
            EventAction.DeleteTemplateReport => "Шаблон: <b>" + Get(description, "name") + "</b>",

            EventAction.AddDocumentType => "Вид документа: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateDocumentType => "Вид документа: <b>" + Get(description, "name") + "</b>",
            EventAction.DeleteDocumentType => "Вид документа: <b>" + Get(description, "name") + "</b>",

            EventAction.AddFuelType => "Тип топлива: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateFuelType => "Тип топлива: <b>" + Get(description, "name") + "</b>",
            EventAction.DeleteFuelType => "Тип топлива: <b>" + Get(description, "name") + "</b>",

            EventAction.AddPartner => "Партнер: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdatePartner => "Партнер: <b>" + Get(description, "name") + "</b>",
            EventAction.DeletePartner => "Партнер: <b>" + Get(description, "name") + "</b>",

            EventAction.AddContract => "Договор: <b>" + Get(description, "number") + "</b>",
            EventAction.UpdateContract => "Договор: <b>" + Get(description, "number") + "</b>",
            EventAction.DeleteContract => "Договор: <b>" + Get(description, "number") + "</b>",

            EventAction.UpdateLimitState => $"Договор: <b>{Get(description, "contract.number")}</b>. Тип топлива: <b>{Get(description, "fuelType.name")}</b>",
            EventAction.IncreaseLimitVolume => $"Договор: <b>{Get(description, "contract.number")}</b>. Тип топлива: <b>{Get(description, "fuelType.name")}</b>",
            EventAction.DeleteLimit => $"Договор: <b>{Get(description, "contract.number")}</b>. Тип топлива: <b>{Get(description, "fuelType.name")}</b>",

            EventAction.AddDriver => "Водитель: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateDriver => "Водитель: <b>" + Get(description, "name") + "</b>",
            EventAction.DeleteDriver => "Водитель: <b>" + Get(description, "name") + "</b>",

            EventAction.AddCar => $"Машина: <b>{Get(description, "brand")} ({Get(description, "number")})</b>",
            EventAction.UpdateCar => $"Машина: <b>{Get(description, "brand")} ({Get(description, "number")})</b>",
            EventAction.DeleteCar => $"Машина: <b>{Get(description, "brand")} ({Get(description, "number")})</b>",

            EventAction.AddDashboard => "Окно: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateDashboard => "Окно: <b>" + Get(description, "name") + "</b>",
            EventAction.DeleteDashboard => "Окно: <b>" + Get(description, "name") + "</b>",

            EventAction.AddInstruction => "Инструкция: <b>" + Get(description, "code") + "</b>",
            EventAction.UpdateInstruction => "Инструкция: <b>" + Get(description, "code") + "</b>",
            EventAction.DeleteInstruction => "Инструкция: <b>" + Get(description, "code") + "</b>",

            EventAction.AddAlarmPriority => "Приоритет события: <b>" + Get(description, "name") + "</b>",
            EventAction.UpdateAlarmPriority => "Приоритет события: <b>" + Get(description, "name") + "</b>",
            EventAction.DeleteAlarmPriority => "Приоритет события: <b>" + Get(description, "name") + "</b>",

            EventAction.InterceptionEntity => "<b>" + Get(description, "entityName") + "</b>",
            EventAction.ReleaseControlEntity => "<b>" + Get(description, "entityName") + "</b>",
            EventAction.DeclineExternalInterceptionEntity => "<b>" + Get(description, "entityName") + "</b>",

            EventAction.StartAsn => $"ТЗК <b>{Get(description, "asn.name")}</b>. Задание: <b>{Get(description, "task.dose")}</b>",
            EventAction.StopAsn => "ТЗК <b>" + Get(description, "asnName") + "</b>",
            EventAction.PauseAsn => "ТЗК <b>" + Get(description, "asnName") + "</b>",
            EventAction.ContinueAsn => "ТЗК <b>" + Get(description, "asnName") + "</b>",
            EventAction.ClearErrorAsn => "ТЗК <b>" + Get(description, "asnName") + "</b>",
            EventAction.SetAsnServiceMode => "ТЗК <b>" + Get(description, "asnName") + "</b>",
            EventAction.ResetAsnServiceMode => "ТЗК <b>" + Get(description, "asnName") + "</b>",

            EventAction.SyncSettings => "<b>" + Get(description, "name") + "</b>",
            EventAction.AsnChangeState => $"ТЗК <b>{Get(description, "asnName")}</b>. Состояние: <b>{Get(description, "state")}</b>",
            EventAction.AsnEndFilling => $"ТЗК <b>{Get(description, "asnName")}</b>. Налито: <b>{Get(description, "volume")}</b>",
            EventAction.AsnEmptyFilling => $"ТЗК <b>{Get(description, "asnName")}</b>. Операция: <b>{Get(description, "number")}</b>. Налито: <b>{Get(description, "volume")}</b>",
            EventAction.UnitChangeState => $"<b>{Get(description, "unitName")}</b>. Изменено состояние с <b>{StateUnitLocale.ToString(Get(description, "prevState"))}</b> на <b>{StateUnitLocale.ToString(Get(description, "newState"))}</b>",
            EventAction.AsnChangedMetrologyParameter => $"ТЗК <b>{Get(description, "asnName")}</b>. Параметр: <b>{Get(description, "tag")}</b> = {Get(description, "curr")}",
            EventAction.AsnChangeErrorCode => $"ТЗК <b>{Get(description, "asnName")}</b>. Код ошибки: <b>{Get(description, "errorCode")}</b>",
            EventAction.EntitySyncSettings => $"<b>{Get(description, "entityName")}</b>. Хэш настроек по блокам: {Get(description, "hashByBlocks")}, Ожидаемый хэш: {Get(description, "expectedHash")}, Полученный хэш: {Get(description, "receivedHash")}",
            EventAction.ReadSettings => "<b>" + Get(description, "name") + "</b>.",
            EventAction.UnitSyncTime => $"Контроллер: <b>{Get(description, "unitName")}</b>. Время на контроллере: <b>{FormatTimestamp(description, "unitTimestamp")}</b>. Установлено время: <b>{FormatTimestamp(description, "pcTimestamp")}</b>. ",
            EventAction.EntityChangeMeasurementParameter => $"<b>{Get(description, "entityName")}</b>. {Get(description, "message")} = <b>{Get(description, "prevValue")}</b> → <b>{Get(description, "currentValue")}</b>",
            EventAction.AsnSyncFilling => $"ТЗК <b>{Get(description, "asnName")}</b> синхронизована операция налива <b>{Get(description, "currentOperationNumber")}</b>",
            EventAction.UnitSwitchTransport => $"<b>{Get(description, "unitName")}</b>. Текущий канал управления = <b>{FormatBoolean(description, "isReserveTransportActive", "Резервный", "Основной")}</b>",

            EventAction.CleanerTrends => "Удалено <b>" +  Get(description, "deletedRow") + "</b> записей",
            EventAction.CleanerEvents => "Удалено <b>" + Get(description, "deletedRow") + "</b> записей",
            EventAction.CleanerEntitySignals => "Удалено <b>" + Get(description, "deletedRow") + "</b> записей",
            EventAction.CleanerAlarms => "Удалено <b>" + Get(description, "deletedRow") + "</b> записей",

            EventAction.MaintenanceDone => "ТО" + Get(description, "period"),
            EventAction.MaintenanceRejected => "ТО" + Get(description, "period"),

            EventAction.AlarmOn => $"Событие <b>{Get(description, "description")}</b> (<b>{Get(description, "value")}</b> {Get(description, "valueLimit")})",
            EventAction.AlarmReturn => $"Событие <b>{Get(description, "description")}</b> (<b>{Get(description, "value")}</b> {Get(description, "valueLimit")})",
            EventAction.AlarmOff => $"Событие <b>{Get(description, "description")}</b> (<b>{Get(description, "value")}</b> {Get(description, "valueLimit")})",
            EventAction.AlarmAck => $"Событие <b>{Get(description, "description")}</b> (<b>{Get(description, "value")}</b> {Get(description, "valueLimit")})",

            EventAction.AddTrendMeta => $"<b>{Get(description, "name")}</b> ({Get(description, "tag")})",
            EventAction.UpdateTrendMeta => $"<b>{Get(description, "name")}</b> ({Get(description, "tag")})",
            EventAction.DeleteTrendMeta => $"<b>{Get(description, "name")}</b> ({Get(description, "tag")})",
            
            EventAction.AddGlossaryMeta => "<b>" + Get(description, "name") + "</b>",
            EventAction.UpdateGlossaryMeta => "<b>" + Get(description, "name") + "</b>",
            EventAction.DeleteGlossaryMeta => "<b>" + Get(description, "name") + "</b>",
            
            EventAction.AddGlossaryByMeta => "<b>" + Get(description, "id") + "</b>",
            EventAction.UpdateGlossaryByMeta => "<b>" + Get(description, "id") + "</b>",
            EventAction.DeleteGlossaryByMeta => "<b>" + Get(description, "id") + "</b>",

            EventAction.AddSymbol => "<b>" + Get(description, "id") + "</b>",
            EventAction.UpdateSymbol => "<b>" + Get(description, "id") + "</b>",
            EventAction.DeleteSymbol => "<b>" + Get(description, "id") + "</b>",
            _ => null,
        };
    }

    /// <summary>
    /// Reads one field from a JSON description by a dot-separated path and returns it HTML-encoded.
    /// It returns null when the description is empty or when any step of the path is missing. All
    /// field access in FormatDescription, FormatTimestamp and FormatBoolean passes through here, so
    /// this is the single place where escaping happens.
    /// </summary>
    private static string? Get(string? json, string key)
    {
        // Null and empty descriptions are both treated as having no data, and parsing is skipped
        // entirely.
        if (string.IsNullOrEmpty(json))
        {
            // Callers treat this null as an absent value, and the formatting arms render it as
            // empty text.
            return null;
        }

        // The whole string is parsed on every call. Malformed JSON makes JsonConvert throw rather
        // than return null, so that exception reaches whoever called FormatDescription. A
        // description consisting of the JSON literal null parses to a null object, which the
        // checks below handle.
        var jo = JsonConvert.DeserializeObject<JObject?>(json);
        // For example, "asn.name" splits into ["asn","name"]. Every part except the last names a
        // nested object to step into, and the last part names the leaf value. A key with no dot
        // gives a single part, so the loop below does nothing and the leaf is read from the
        // top-level object.
        string[] keys = key.Split(".");

        // Walks only the intermediate parts. For "contract.number" the loop runs once, moving jo
        // from the root to the "contract" object. For a three-part key it would run twice.
        for (int i = 0; i < keys.Length - 1; i++)
        {
            // A missing level from the previous step, or a null result from parsing, ends the walk
            // with null instead of indexing into nothing.
            if (jo == null)
            {
                // Reached when a parent object in the path does not exist. Returning null here
                // matches the result for a missing leaf, so callers see one outcome for both
                // cases.
                return null;
            }

            // The null-conditional operator keeps a missing property from throwing. jo becomes
            // null, and either the next iteration or the final line deals with it.
            jo = jo[keys[i]]?.Value<JObject>();
        }

        // The last path part is read as a string. Value<string> turns non-string tokens into text,
        // so {"deletedRow": 42} yields "42" and a JSON true yields "True", which FormatBoolean
        // relies on. The `jo?` guard covers a path whose last parent was missing. Encoding keeps
        // field text from being read as markup inside the fragment FormatDescription builds.
        return WebUtility.HtmlEncode(jo?[keys[^1]]?.Value<string>());
    }
    
    /// <summary>
    /// Renders a field holding seconds since the Unix epoch as a UTC time string. It returns null
    /// when the field is missing or is not an integer. UnitSyncTime uses it for both the controller
    /// time and the set time.
    /// </summary>
    private static string? FormatTimestamp(string? json, string key)
    {
        // The value comes already HTML-encoded from Get. Digits and a leading minus sign are not
        // changed by encoding, so the parse below still works on numeric fields.
        string? value = Get(json, key);

        // int.TryParse rejects fractional values, text, and numbers above 2147483647 or below
        // -2147483648, and each of these gives null rather than a date. Negative values do parse
        // and produce a time before the epoch. A JSON number comes through Get as its plain text,
        // for example 3661 becomes "3661", and parses here.
        if (!int.TryParse(value, out var result))
        {
            // In UnitSyncTime this null is rendered as an empty string inside the <b> tags, just
            // like a missing field.
            return null;
        }

        // The epoch origin is created with DateTimeKind.Utc, and adding seconds keeps that kind.
        // The output therefore stays in UTC and is never converted to local time.
        var dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // AddSeconds takes a double, so any int fits. For example, 3661 moves the origin forward
        // by one hour, one minute and one second, giving a time part of 01:01:01 on the epoch's
        // own day.
        dateTime = dateTime.AddSeconds(result);

        // Time is written first in 24-hour form, then day, month and four-digit year. 3661 renders
        // as the time 01:01:01 followed by the epoch day.
        return dateTime.ToString("HH:mm:ss dd.MM.yyyy");
    }

    /// <summary>
    /// Maps a boolean field to one of two labels supplied by the caller. UnitSwitchTransport uses
    /// it to name the active control channel from "isReserveTransportActive".
    /// </summary>
    private static string? FormatBoolean(string? json, string key, string trueLabel, string falseLabel)
    {
        // HTML encoding leaves "True" and "true" unchanged, so the comparison below sees the same
        // text that was stored.
        var value = Get(json, key);

        // Only the texts "True" and "true" select trueLabel. A JSON true arrives here as "True"
        // through Get, and a JSON string "true" arrives as is. A missing field, a null
        // description, false, 1 or any other text gives falseLabel, so a missing flag reads the
        // same as false.
        return value is "True" or "true" ? trueLabel : falseLabel;
    }
}
