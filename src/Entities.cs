/*
 * Holds the stored specification model, a DTO mirror of each type, and static adapters that turn
 * entities into DTOs. A selector joins one domain, whose Query is the base SQL, with one instance.
 * An instance is either plain or composed: a plain one points at a template whose Constraint is
 * filled from the instance's attribute values, and a composed one joins a left and a right
 * instance with Connector. Entity navigations are virtual so the lazy-loading proxies configured
 * in SpecContext can load them on first read. The adapters read them that way and so walk a whole
 * instance tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaLio.Business.Spec.Domain.SpecContext
{
    /// <summary>
    /// Supplies the base SQL. The tests expect ComposeFilter to replace {TOPX} in Query with a TOP
    /// clause or with nothing.
    /// </summary>
    public class SpecificationDomain
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Query { get; set; }
        /// <summary>
        /// A non-null value marks the row deactivated; the Deactivate methods set it to the local
        /// time.
        /// </summary>
        public DateTime? DesactivatedDate { get; set; }
    }

    public class SpecificationTemplate
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Constraint { get; set; }
        public DateTime? DesactivatedDate { get; set; }
        /// <summary>
        /// Filled from attribute rows whose SpecTemplateId matches this template's Id, as
        /// SpecContext configures; the attribute has no navigation back to its template.
        /// </summary>
        public virtual ICollection<SpecificationAttribute> SpecAttributes { get; set; } = new List<SpecificationAttribute>();
    }

    public class SpecificationAttribute
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SpecTemplateId { get; set; }
        public DateTime? DesactivatedDate { get; set; }
    }

    /// <summary>
    /// When SpecComposed is true, the tree fields Left, Connector and Right carry the meaning;
    /// otherwise SpecTemplate, Include and the attribute values do. Left and Right may point at the
    /// same instance, as the tests do.
    /// </summary>
    public class SpecificationInstance
    {
        public int Id { get; set; }
        public bool SpecComposed { get; set; }
        /// <summary>
        /// Nullable. The tests expect true to render {INCLUDE} as IN and false as NOT IN.
        /// </summary>
        public bool? Include { get; set; }
        public string Connector { get; set; }
        public virtual SpecificationTemplate SpecTemplate { get; set; }
        public virtual SpecificationInstance SpecInstanceLeft { get; set; }
        public virtual SpecificationInstance SpecInstanceRight { get; set; }
        public virtual ICollection<SpecificationInstanceAttributeValue> SpecInstanceAttributeValues { get; set; } = new List<SpecificationInstanceAttributeValue>();
    }

    /// <summary>
    /// Owned by its instance and keyed by a shadow Id set up in SpecContext, so it has no key
    /// property here. AttributeCode names a slot in the template's Constraint, as Regions does for
    /// {Regions}.
    /// </summary>
    public class SpecificationInstanceAttributeValue
    {
        public string AttributeCode { get; set; }
        public string Value { get; set; }
    }

    public class SpecificationSelector
    {
        public int Id { get; set; }
        public virtual SpecificationDomain SpecDomain { get; set; }
        public virtual SpecificationInstance SpecInstance { get; set; }
    }

    public class SpecificationDomainDto
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Query { get; set; }
        public DateTime? DesactivatedDate { get; set; }
    }

    public class SpecificationTemplateDto
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Constraint { get; set; }
        public DateTime? DesactivatedDate { get; set; }
        public ICollection<SpecificationAttributeDto> SpecAttributes { get; set; } = new List<SpecificationAttributeDto>();
    }

    public class SpecificationAttributeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SpecTemplateId { get; set; }
        public DateTime? DesactivatedDate { get; set; }
    }

    /// <summary>
    /// Mirror of SpecificationInstance. The collection starts as an empty list so that object
    /// initializers can add values with the collection syntax callers use.
    /// </summary>
    public class SpecificationInstanceDto
    {
        public int Id { get; set; }
        public bool SpecComposed { get; set; }
        public bool? Include { get; set; }
        public string Connector { get; set; }
        public SpecificationTemplateDto SpecTemplate { get; set; }
        public SpecificationInstanceDto SpecInstanceLeft { get; set; }
        public SpecificationInstanceDto SpecInstanceRight { get; set; }
        public ICollection<SpecificationInstanceAttributeValueDto> SpecInstanceAttributeValues { get; set; } = new List<SpecificationInstanceAttributeValueDto>();
    }

    public class SpecificationInstanceAttributeValueDto
    {
        public string AttributeCode { get; set; }
        public string Value { get; set; }
    }

    public class SpecificationSelectorDto
    {
        public int Id { get; set; }
        public SpecificationDomainDto SpecDomain { get; set; }
        public SpecificationInstanceDto SpecInstance { get; set; }
    }

    public static class SpecificationDomainAdapter
    {
        /// <summary>
        /// Each adapter returns null for a null row, so absent navigations stay null in the DTO.
        /// </summary>
        public static SpecificationDomainDto MapToDto(SpecificationDomain row) => row == null ? null :
            new SpecificationDomainDto { Id = row.Id, Code = row.Code, Query = row.Query, DesactivatedDate = row.DesactivatedDate };
    }

    public static class SpecificationTemplateAdapter
    {
        public static SpecificationTemplateDto MapToDto(SpecificationTemplate row) => row == null ? null :
            new SpecificationTemplateDto
            {
                Id = row.Id, Code = row.Code, Constraint = row.Constraint, DesactivatedDate = row.DesactivatedDate,
                SpecAttributes = row.SpecAttributes.Select(SpecificationAttributeAdapter.MapToDto).ToList()
            };
    }

    public static class SpecificationAttributeAdapter
    {
        public static SpecificationAttributeDto MapToDto(SpecificationAttribute row) => row == null ? null :
            new SpecificationAttributeDto { Id = row.Id, Name = row.Name, SpecTemplateId = row.SpecTemplateId, DesactivatedDate = row.DesactivatedDate };
    }

    public static class SpecificationInstanceAdapter
    {
        /// <summary>
        /// Recurses into both sides, so a composed tree maps whole. A side that appears twice is
        /// mapped into two separate DTOs, and each navigation read may lazy-load a row.
        /// </summary>
        public static SpecificationInstanceDto MapToDto(SpecificationInstance row) => row == null ? null :
            new SpecificationInstanceDto
            {
                Id = row.Id, SpecComposed = row.SpecComposed, Include = row.Include, Connector = row.Connector,
                SpecTemplate = SpecificationTemplateAdapter.MapToDto(row.SpecTemplate),
                SpecInstanceLeft = MapToDto(row.SpecInstanceLeft),
                SpecInstanceRight = MapToDto(row.SpecInstanceRight),
                SpecInstanceAttributeValues = row.SpecInstanceAttributeValues
                    .Select(v => new SpecificationInstanceAttributeValueDto { AttributeCode = v.AttributeCode, Value = v.Value }).ToList()
            };
    }

    public static class SpecificationSelectorAdapter
    {
        public static SpecificationSelectorDto MapToDto(SpecificationSelector row) => row == null ? null :
            new SpecificationSelectorDto
            {
                Id = row.Id,
                SpecDomain = SpecificationDomainAdapter.MapToDto(row.SpecDomain),
                SpecInstance = SpecificationInstanceAdapter.MapToDto(row.SpecInstance)
            };
    }
}
