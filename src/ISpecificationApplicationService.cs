/*
 * Declares the application-level operations: add, update, read, page and count for domains,
 * templates, attributes, instances and selectors, all exchanging DTOs. Two ComposeFilter overloads
 * turn a stored selector into SQL text. SpecCtx is the data context the operations work on, and
 * the tests assign it before the first call. Only domains and templates have a Deactivate method;
 * the tests deactivate an attribute by updating it with DesactivatedDate set.
 */
using System.Collections.Generic;
using VallaLio.Business.Spec.Domain.SpecContext;
using VallaLio.Seed.NLayer.Data;

namespace VallaLio.Business.Spec.Service.SpecContext
{
    public interface ISpecificationApplicationService
    {
        IDataContext SpecCtx { get; set; }
        SpecificationDomainDto AddSpecificationDomain(SpecificationDomainDto specDomainInfo);
        SpecificationDomainDto UpdateSpecificationDomain(SpecificationDomainDto specDomainInfo);
        bool DeactivateSpecificationDomain(SpecificationDomainDto specDomainInfo);
        /// <summary>
        /// pageIndex is zero-based, so page 1 of size 2 skips two rows. A null or empty sortInfo
        /// falls back to Id order, and a null filterInfo matches every row.
        /// </summary>
        ICollection<SpecificationDomainDto> QuerySpecificationDomain(int pageIndex, int pageSize, ICollection<SortInfo> sortInfo, FilterInfo filterInfo);
        SpecificationDomainDto GetSpecificationDomain(int specDomainId);
        List<SpecificationDomainDto> GetSpecificationDomains(string specDomainCode);
        int CountSpecificationDomain(FilterInfo filterInfo);
        SpecificationTemplateDto AddSpecificationTemplate(SpecificationTemplateDto specTemplateInfo);
        SpecificationTemplateDto UpdateSpecificationTemplate(SpecificationTemplateDto specTemplateInfo);
        bool DeactivateSpecificationTemplate(SpecificationTemplateDto specTemplateInfo);
        ICollection<SpecificationTemplateDto> QuerySpecificationTemplate(int pageIndex, int pageSize, ICollection<SortInfo> sortInfo, FilterInfo filterInfo);
        SpecificationTemplateDto GetSpecificationTemplate(int specTemplateId);
        List<SpecificationTemplateDto> GetSpecificationTemplates(string specTemplateCode);
        int CountSpecificationTemplate(FilterInfo filterInfo);
        SpecificationInstanceDto AddSpecificationInstance(SpecificationInstanceDto specInstanceInfo);
        SpecificationInstanceDto UpdateSpecificationInstance(SpecificationInstanceDto specInstanceInfo);
        SpecificationInstanceDto GetSpecificationInstance(int specInstanceId);
        int CountSpecificationInstance(FilterInfo filterInfo);
        SpecificationSelectorDto AddSpecificationSelector(SpecificationSelectorDto selectorInfo);
        SpecificationSelectorDto UpdateSpecificationSelector(SpecificationSelectorDto selectorInfo);
        SpecificationSelectorDto GetSpecificationSelector(int selectorId);
        int CountSpecificationSelector(FilterInfo filterInfo);
        /// <summary>
        /// The tests expect null for an unknown selector Id. When topLimit is given, they expect
        /// {TOPX} to be replaced by TOP (n).
        /// </summary>
        string ComposeFilter(int selectorId, int? topLimit = null);
        SpecificationAttributeDto AddSpecificationAttribute(SpecificationAttributeDto specAttributeInfo);
        SpecificationAttributeDto UpdateSpecificationAttribute(SpecificationAttributeDto specAttributeInfo);
        SpecificationAttributeDto GetSpecificationAttribute(int specAttributeId);
        List<SpecificationAttributeDto> GetSpecificationAttributes(string specAttributeName);
        int CountSpecificationAttribute(FilterInfo filterInfo);
        /// <summary>
        /// Each dictionary entry is appended after the selector's own constraint, behind its
        /// connector, as the last test expects.
        /// </summary>
        string ComposeFilter(int selectorId, Dictionary<SpecificationInstanceDto, string> specificationsAndConnectorsList, int? topLimit = null);
    }
}
