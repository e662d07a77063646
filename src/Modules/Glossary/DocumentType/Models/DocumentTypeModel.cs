using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;


namespace Sakura.Modules.Glossary.DocumentType.Models
{
    /// <summary>
    /// One field of a document type, identified by Key.
    /// </summary>
    public class DocumentAttributeModel
    {
        public string Key { get; set; }
        
        public string Label { get; set; }
        
        public DocumentTypeAttribute Type { get; set; }
        
        /// <summary>
        ///     Id БС (только для при Type = GlossaryElement, GlossaryElements, GlossaryTree)
        /// </summary>
        public int? GlossaryId { get; set; }
        public string GlossaryAttribute { get; set; }
        public string[] GlossarySyncAttributes { get; set; }
        public string DefaultValue { get; set; }
        public string ConstantValue { get; set; }
        public bool IsVisibleInGrid { get; set; }
    }
    
    public class DocumentLayoutModel
    {
        public int ColNum { get; set; }
        public int RowHeight { get; set; }
        public List<DocumentLayoutItemModel> Items { get; set; }
    }
    
    public class DocumentLayoutItemModel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
        public string AttributeKey { get; set; }
    }

    /// <summary>
    /// Id, ExternalId, IntegrationId, IsActual and the Created, Updated, Deleted and Synchronized
    /// stamps come from GlossaryModel. The service requires non-empty Name and PatternNumber.
    /// </summary>
    public class DocumentTypeModel : GlossaryModel
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        
        /// <summary>
        ///     Шаблон номера документа
        /// </summary>
        public string PatternNumber { get; set; }
        
        /// <summary>
        ///     Номер документа, после его присваивания, значение должно быть увеличено на еденицу
        /// </summary>
        public long CurrentNumber { get; set; }
        
        /// <summary>
        ///     Фронт компонент для отображения карточки документа
        /// </summary>
        public string View { get; set; }
        
        /// <summary>
        /// Create and update copy this and CurrentNumber straight from the request, so a client
        /// update overwrites the counter.
        /// </summary>
        public DocumentLayoutModel Layout { get; set; }

        /// <summary>
        ///     Groovy Script
        /// </summary>
        public string Script { get; set; } 
        
        /// <summary>
        ///     Показывать документы данного типа в архиве документов
        /// </summary>
        public bool IsVisibleInArchive { get; set; }
        
        /// <summary>
        /// During synchronisation this array arrives as a JSON string and is parsed before being
        /// assigned.
        /// </summary>
        public DocumentAttributeModel[] Attributes { get; set; }
        
        public int[] TemplateReportIds { get; set; }
    }
}
