/*
 * Exposes specification domains, templates, instances, selectors and attributes as DTOs, and turns
 * a stored selector into query text. Each public method builds a fresh domain service over the
 * data context from GetContext, calls it, and maps the resulting entity through the matching
 * adapter. Most methods rewrap any failure as a plain System.Exception holding only the original
 * message, while the Update methods rewrap only BusinessRulesException. ComposeFilter starts from
 * the selector's domain query and appends a clause built by ManageSpecificationInstance and
 * ManageSpecificationTemplate, which call each other to walk a tree of composed instances and fill
 * in each leaf template's placeholders.
 */
using VallaLio.Business.Spec.Domain.SpecContext;
using VallaLio.Seed.NLayer.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VallaLio.Business.Spec.Service.SpecContext
{
    public class SpecificationApplicationService : ISpecificationApplicationService
    {
        /// <summary>
        /// Callers may assign a context here before calling any method; otherwise GetContext
        /// creates one on first use, and every later call shares it.
        /// </summary>
        public IDataContext SpecCtx { get; set; }

        /// <summary>
        /// Every domain service is created per call but over the same cached context, so entities
        /// from earlier calls on this instance come from one context.
        /// </summary>
        public SpecificationDomainDto AddSpecificationDomain(SpecificationDomainDto specDomainInfo)
        {
            try
            {
                var specDomain = new SpecificationDomainService(GetContext()).AddSpecDomain(specDomainInfo);
                return SpecificationDomainAdapter.MapToDto(specDomain);
            }
            catch (System.Exception ex)
            {

                // Only the message survives the rewrap: the exception type, inner exception and
                // stack trace are not kept, so callers can only inspect Message.
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationDomainDto UpdateSpecificationDomain(SpecificationDomainDto specDomainInfo)
        {
            try
            {
                var specDomain = new SpecificationDomainService(GetContext()).UpdateSpecDomain(specDomainInfo);
                return SpecificationDomainAdapter.MapToDto(specDomain);
            }
            catch (Seed.NLayer.ExceptionHandling.BusinessRulesException ex)
            {
                // Only BusinessRulesException is rewrapped here; any other exception from the
                // service or the adapter reaches the caller with its own type.
                throw new System.Exception(ex.Message);
            }
        }

        public bool DeactivateSpecificationDomain(SpecificationDomainDto specDomainInfo)
        {
            try
            {
                // The boolean comes straight from the domain service; no mapping is needed because
                // no entity is returned.
                return new SpecificationDomainService(GetContext()).DeactivateSpecDomain(specDomainInfo);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public ICollection<SpecificationDomainDto> QuerySpecificationDomain(int pageIndex, int pageSize, ICollection<SortInfo> sortInfo, FilterInfo filterInfo)
        {
            try
            {
                // Paging, sorting and filter arguments pass through unchanged, and ToList forces
                // the mapping inside the try, so adapter errors are rewrapped too.
                return new SpecificationDomainService(GetContext()).QuerySpecDomain(pageIndex, pageSize, sortInfo, filterInfo).Select(r => SpecificationDomainAdapter.MapToDto(r)).ToList();
            }
            catch (Exception ex)
            {

                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationDomainDto GetSpecificationDomain(int specDomainId)
        {
            try
            {
                var specDomain = new SpecificationDomainService(GetContext()).GetSpecDomain(specDomainId);
                return SpecificationDomainAdapter.MapToDto(specDomain);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public List<SpecificationDomainDto> GetSpecificationDomains(string specDomainCode)
        {
            try
            {
                // Every entity matching the code is mapped, so an empty match yields an empty list
                // rather than null.
                return new SpecificationDomainService(GetContext()).GetSpecDomains(specDomainCode).Select(x => SpecificationDomainAdapter.MapToDto(x)).ToList();
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public int CountSpecificationDomain(FilterInfo filterInfo)
        {
            try
            {
                // Takes the same FilterInfo as the query methods, so a caller can pair the count
                // with paged results for one filter.
                return new SpecificationDomainService(GetContext()).CountSpecDomain(filterInfo);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationTemplateDto AddSpecificationTemplate(SpecificationTemplateDto specTemplateInfo)
        {
            try
            {
                var specTemplate = new SpecificationTemplateService(GetContext()).AddSpecTemplate(specTemplateInfo);
                return SpecificationTemplateAdapter.MapToDto(specTemplate);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationTemplateDto UpdateSpecificationTemplate(SpecificationTemplateDto specTemplateInfo)
        {
            try
            {
                var specTemplate = new SpecificationTemplateService(GetContext()).UpdateSpecTemplate(specTemplateInfo);
                return SpecificationTemplateAdapter.MapToDto(specTemplate);
            }
            catch (Seed.NLayer.ExceptionHandling.BusinessRulesException ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public bool DeactivateSpecificationTemplate(SpecificationTemplateDto specTemplateInfo)
        {
            try
            {
                return new SpecificationTemplateService(GetContext()).DeactivateSpecTemplate(specTemplateInfo);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public ICollection<SpecificationTemplateDto> QuerySpecificationTemplate(int pageIndex, int pageSize, ICollection<SortInfo> sortInfo, FilterInfo filterInfo)
        {
            try
            {
                return new SpecificationTemplateService(GetContext()).QuerySpecTemplate(pageIndex, pageSize, sortInfo, filterInfo).Select(r => SpecificationTemplateAdapter.MapToDto(r)).ToList();
            }
            catch (Exception ex)
            {

                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationTemplateDto GetSpecificationTemplate(int specTemplateId)
        {
            try
            {
                var specTemplate = new SpecificationTemplateService(GetContext()).GetSpecTemplate(specTemplateId);
                return SpecificationTemplateAdapter.MapToDto(specTemplate);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public List<SpecificationTemplateDto> GetSpecificationTemplates(string specTemplateCode)
        {
            try
            {
                // Uses the string overload of GetSpecTemplate, which returns a sequence that is
                // mapped item by item.
                return new SpecificationTemplateService(GetContext()).GetSpecTemplate(specTemplateCode).Select(x => SpecificationTemplateAdapter.MapToDto(x)).ToList();
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public int CountSpecificationTemplate(FilterInfo filterInfo)
        {
            try
            {
                return new SpecificationTemplateService(GetContext()).CountSpecTemplate(filterInfo);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationInstanceDto AddSpecificationInstance(SpecificationInstanceDto specInstanceInfo)
        {
            try
            {
                var specInstance = new SpecificationInstanceService(GetContext()).AddSpecInstance(specInstanceInfo);
                return SpecificationInstanceAdapter.MapToDto(specInstance);
            }
            catch (Exception ex)
            {

                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationInstanceDto UpdateSpecificationInstance(SpecificationInstanceDto specInstanceInfo)
        {
            try
            {
                var specInstance = new SpecificationInstanceService(GetContext()).UpdateSpecInstance(specInstanceInfo);
                return SpecificationInstanceAdapter.MapToDto(specInstance);
            }
            catch (Seed.NLayer.ExceptionHandling.BusinessRulesException ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationInstanceDto GetSpecificationInstance(int specInstanceId)
        {
            try
            {
                var specInstance = new SpecificationInstanceService(GetContext()).GetSpecInstance(specInstanceId);
                return SpecificationInstanceAdapter.MapToDto(specInstance);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public int CountSpecificationInstance(FilterInfo filterInfo)
        {
            try
            {
                return new SpecificationInstanceService(GetContext()).CountSpecInstance(filterInfo);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationSelectorDto AddSpecificationSelector(SpecificationSelectorDto selectorInfo)
        {
            try
            {
                var selector = new SpecificationSelectorService(GetContext()).AddSelector(selectorInfo);
                return SpecificationSelectorAdapter.MapToDto(selector);
            }
            catch (Exception ex)
            {

                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationSelectorDto UpdateSpecificationSelector(SpecificationSelectorDto selectorInfo)
        {
            try
            {
                var selector = new SpecificationSelectorService(GetContext()).UpdateSelector(selectorInfo);
                return SpecificationSelectorAdapter.MapToDto(selector);
            }
            catch (Seed.NLayer.ExceptionHandling.BusinessRulesException ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationSelectorDto GetSpecificationSelector(int selectorId)
        {
            try
            {
                var selector = new SpecificationSelectorService(GetContext()).GetSelector(selectorId);
                return SpecificationSelectorAdapter.MapToDto(selector);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public int CountSpecificationSelector(FilterInfo filterInfo)
        {
            try
            {
                return new SpecificationSelectorService(GetContext()).CountSelector(filterInfo);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds query text from the selector's domain query, optionally capped by a row limit,
        /// and appends the selector instance's constraint with AND.
        /// </summary>
        public string ComposeFilter(int selectorId, int? topLimit = null)
        {
            try
            {
                var selector = SpecificationSelectorAdapter.MapToDto(new SpecificationSelectorService(GetContext()).GetSelector(selectorId));
                // Returns null when the mapped selector is null, before the domain query is
                // touched.
                if (selector == null)
                {
                    return null;
                }
                var sb = new StringBuilder();
                // The domain query carries a {TOPX} placeholder: with topLimit 50 it becomes "TOP
                // (50) ", and with no limit it becomes a single space.
                sb.Append(selector.SpecDomain.Query.Replace("{TOPX}", topLimit != null ? "TOP (" + topLimit + ") " : " "));

                // A composed instance is a tree of instances joined by connectors, so its whole
                // result is wrapped in parentheses before being appended after AND.
                if (selector.SpecInstance != null && selector.SpecInstance.SpecComposed)
                {
                    var constraint = ManageSpecificationInstance(selector.SpecInstance);
                    if (!string.IsNullOrWhiteSpace(constraint))
                    {
                        constraint = "(" + constraint + ")";
                    }
                    // AND is appended even when the composed constraint comes back blank; in that
                    // case nothing follows it.
                    sb.Append(" AND ");
                    sb.Append(constraint);
                }
                else if (selector.SpecInstance != null)
                {
                    // A non-composed instance is a single template whose placeholders are filled
                    // directly.
                    sb.Append(" AND ");
                    sb.Append(ManageSpecificationTemplate(selector.SpecInstance));
                }

                // Carriage returns, line feeds and tabs from stored query and constraint text are
                // flattened to spaces, so the result is a single line.
                return sb.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").ToString();
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Renders a composed instance tree into text; the optional right instance and connector
        /// are used only for the two-leaf step that joins children through
        /// ManageSpecificationTemplate.
        /// </summary>
        private string ManageSpecificationInstance(SpecificationInstanceDto specInstanceLeft, SpecificationInstanceDto specInstanceRight = null, string connector = null)
        {
            try
            {
                var sb = new StringBuilder();
                // When the left child is itself composed, both children are rendered recursively
                // and joined by this node's connector, with no parentheses added at this level.
                if (specInstanceLeft.SpecComposed && specInstanceLeft.SpecInstanceLeft.SpecComposed)
                {
                    sb.Append(" " + ManageSpecificationInstance(specInstanceLeft.SpecInstanceLeft, null, null) + " ");
                    sb.Append(" " + specInstanceLeft.Connector + " ");
                    sb.Append(" " + ManageSpecificationInstance(specInstanceLeft.SpecInstanceRight, null, null) + " ");
                }
                else
                {
                    // Pair mode: each side goes through ManageSpecificationTemplate, which fills a
                    // leaf template or wraps a composed side in parentheses. For example, leaves
                    // "a" and "b" with "OR" give " a OR b ".
                    if (specInstanceRight != null && connector != null)
                    {
                        var left = ManageSpecificationTemplate(specInstanceLeft);
                        var right = ManageSpecificationTemplate(specInstanceRight);
                        return " " + left + " " + connector + " " + right + " ";
                    }
                    else if (specInstanceLeft.SpecInstanceLeft != null && specInstanceLeft.SpecInstanceRight != null && specInstanceLeft.Connector != null)
                    {
                        // Calls back into pair mode with this node's children and connector and
                        // wraps the result. For leaves "a" and "b" joined by "OR", the result is
                        // "(  a OR b  )".
                        sb.Append("( " + ManageSpecificationInstance(specInstanceLeft.SpecInstanceLeft, specInstanceLeft.SpecInstanceRight, specInstanceLeft.Connector) + " )");
                    }
                    else
                    {
                        // With no children or no connector, the instance is treated as a single
                        // template.
                        return ManageSpecificationTemplate(specInstanceLeft);
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Renders one instance as a constraint. A composed instance is delegated back to
        /// ManageSpecificationInstance and parenthesized; a leaf has its template's placeholders
        /// filled.
        /// </summary>
        private string ManageSpecificationTemplate(SpecificationInstanceDto specInstance)
        {
            try
            {
                // This branch lets either child of a composed node be a subtree, since the pair
                // step in ManageSpecificationInstance sends both children through here.
                if (specInstance.SpecComposed)
                {
                    var constraint = ManageSpecificationInstance(specInstance);
                    if (!string.IsNullOrWhiteSpace(constraint))
                    {
                        constraint = "(" + constraint + ")";
                    }
                    return constraint;
                }
                // A null Include counts as false, so {INCLUDE} becomes " NOT IN " unless Include
                // is explicitly true.
                var result = specInstance.Include.GetValueOrDefault() ? specInstance.SpecTemplate.Constraint.Replace("{INCLUDE}", " IN ") : specInstance.SpecTemplate.Constraint.Replace("{INCLUDE}", " NOT IN ");
                // Only attributes without a DesactivatedDate are substituted, so placeholders for
                // deactivated attributes stay in the text unchanged.
                foreach (var attribute in specInstance.SpecTemplate.SpecAttributes.Where(x => x.DesactivatedDate == null))
                {
                    // First throws when the instance has no value whose AttributeCode matches the
                    // attribute name, and the catch below rewraps that as a plain exception.
                    var attributeValue = specInstance.SpecInstanceAttributeValues.First(a => a.AttributeCode.Equals(attribute.Name));
                    // The value is inserted verbatim. With constraint "Country{INCLUDE}({Codes})",
                    // Include true and Codes "'FR','ES'", the result is "Country IN ('FR','ES')",
                    // so any quoting must already be in the stored value.
                    result = result.Replace("{" + attribute.Name + "}", attributeValue.Value);
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        public SpecificationAttributeDto AddSpecificationAttribute(SpecificationAttributeDto specAttributeInfo)
        {
            try
            {
                // Same pattern as the other Add methods: one service call over the cached context,
                // then the result is mapped to a DTO.
                var specAttribute = new SpecificationAttributeService(GetContext()).AddSpecAttribute(specAttributeInfo);
                return SpecificationAttributeAdapter.MapToDto(specAttribute);
            }
            catch (Exception ex)
            {

                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationAttributeDto UpdateSpecificationAttribute(SpecificationAttributeDto specAttributeInfo)
        {
            try
            {
                var specAttribute = new SpecificationAttributeService(GetContext()).UpdateSpecAttribute(specAttributeInfo);
                return SpecificationAttributeAdapter.MapToDto(specAttribute);
            }
            catch (Seed.NLayer.ExceptionHandling.BusinessRulesException ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public SpecificationAttributeDto GetSpecificationAttribute(int specAttributeId)
        {
            try
            {
                var specAttribute = new SpecificationAttributeService(GetContext()).GetSpecAttribute(specAttributeId);
                return SpecificationAttributeAdapter.MapToDto(specAttribute);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public List<SpecificationAttributeDto> GetSpecificationAttributes(string specAttributeName)
        {
            try
            {
                // Uses the string overload of GetSpecAttribute; every returned entity is mapped,
                // so no match gives an empty list.
                return new SpecificationAttributeService(GetContext()).GetSpecAttribute(specAttributeName).Select(x => SpecificationAttributeAdapter.MapToDto(x)).ToList();
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        public int CountSpecificationAttribute(FilterInfo filterInfo)
        {
            try
            {
                // The count comes straight from the attribute service for the given filter.
                return new SpecificationAttributeService(GetContext()).CountSpecAttribute(filterInfo);
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }



        /// <summary>
        /// Extends the selector filter with extra instances, each joined by its own connector taken
        /// from the dictionary value.
        /// </summary>
        public string ComposeFilter(int selectorId, Dictionary<SpecificationInstanceDto, string> specificationsAndConnectorsList, int? topLimit = null)
        {
            try
            {
                var sb = new StringBuilder();
                // If the selector filter is null, StringBuilder.Append adds nothing, and the text
                // then begins with the first connector.
                sb.Append(ComposeFilter(selectorId,topLimit));
                // Entries are appended in the dictionary's enumeration order. For example, a base
                // filter F with one entry (instance X, "OR") gives "F OR x", where x is X rendered
                // by ManageSpecificationTemplate.
                foreach (var spec in specificationsAndConnectorsList)
                {
                    sb.Append(" " + spec.Value + " ");
                    sb.Append(ManageSpecificationTemplate(spec.Key));
                }
                // The base filter is already single-line, but the appended constraints are
                // flattened here in the same way.
                return sb.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").ToString();
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Lazily creates the SpecContext and stores it in SpecCtx, so every service built by this
        /// instance shares one context unless SpecCtx is reassigned.
        /// </summary>
        private IDataContext GetContext()
        {
            return SpecCtx ?? (SpecCtx = new VallaLio.Business.Spec.Data.Context.SpecContext());
        }
    }
}
