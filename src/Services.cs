/*
 * Implements persistence for every specification type on top of IDataContext. EntityService<T>
 * holds the shared steps: rows are created as lazy-loading proxies, changed through a setter
 * action and saved at once, and looked up by key. Rows can also be filtered, sorted and paged by
 * field names given as text. Each derived service adds only a private Map that copies DTO fields
 * onto a row, resolving referenced rows by the Ids carried in nested DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using VallaLio.Seed.NLayer.Data;
using VallaLio.Seed.NLayer.ExceptionHandling;

namespace VallaLio.Business.Spec.Domain.SpecContext
{
    public abstract class EntityService<T> where T : class
    {
        protected readonly IDataContext Context;

        protected EntityService(IDataContext context)
        {
            Context = context;
        }

        protected IQueryable<T> Rows => Context.Set<T>();

        /// <summary>
        /// A null id returns null without a lookup, which is how a missing nested DTO clears a
        /// reference in Map. DbSet.Find checks tracked rows before it queries the database.
        /// </summary>
        protected TRow Find<TRow>(int? id) where TRow : class => id == null ? null : Context.Set<TRow>().Find(id.Value);

        /// <summary>
        /// Shared tail of Add, Update and Deactivate. A null row is passed through as null;
        /// otherwise the setter runs and everything pending in the context is saved.
        /// </summary>
        protected T Change(T row, Action<T> set)
        {
            if (row == null)
            {
                return null;
            }
            set(row);
            Context.SaveChanges();
            return row;
        }

        /// <summary>
        /// A proxy is used instead of a plain new T so that its virtual navigations lazy-load
        /// later. The database assigns Id on SaveChanges, so any Id in the DTO is ignored.
        /// </summary>
        protected T Add(Action<T> set) => Change(Context.Set<T>().Add(Context.Set<T>().CreateProxy()).Entity, set);

        /// <summary>
        /// Map copies every field, so any field left unset in the DTO overwrites the stored value.
        /// </summary>
        protected T Update(int id, Action<T> set) =>
            Change(Find<T>(id) ?? throw new BusinessRulesException(typeof(T).Name + " " + id + " is not stored"), set);

        protected IQueryable<T> Filter(FilterInfo filterInfo)
        {
            if (filterInfo == null)
            {
                return Rows;
            }
            // The value is read from a captured local so that EF sends it as a query parameter
            // instead of inlining it.
            var text = filterInfo.Value;
            Expression<Func<string>> value = () => text;
            var row = Expression.Parameter(typeof(T));
            Expression field = Expression.Property(row, filterInfo.FieldName);
            // For FieldName SpecTemplateId and Value "3", this builds x =>
            // x.SpecTemplateId.ToString() == "3".
            if (field.Type != typeof(string))
            {
                field = Expression.Call(field, "ToString", Type.EmptyTypes);
            }
            return Rows.Where(Expression.Lambda<Func<T, bool>>(Expression.Equal(field, value.Body), row));
        }

        protected List<T> Query(int pageIndex, int pageSize, ICollection<SortInfo> sortInfo, FilterInfo filterInfo)
        {
            var rows = Filter(filterInfo);
            IOrderedQueryable<T> sorted = null;
            // With no sort given, rows are ordered by Id, which keeps paging stable. The foreach
            // variable is fresh on each pass, so each key lambda keeps its own field name.
            foreach (var sort in sortInfo?.Count > 0 ? sortInfo : new[] { new SortInfo { FieldName = "Id" } })
            {
                Expression<Func<T, object>> key = x => EF.Property<object>(x, sort.FieldName);
                // The first key starts the ordering and later keys refine it. For example, Codes
                // B,A,B,C with Queries 1 to 4, sorted by Code descending then Query, give C4, B1,
                // B3, A2.
                sorted = sorted == null
                    ? (sort.Descending ? rows.OrderByDescending(key) : rows.OrderBy(key))
                    : (sort.Descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key));
            }
            // Page 1 of size 2 skips two rows and takes two, which in that example are B3 and A2.
            return sorted.Skip(pageIndex * pageSize).Take(pageSize).ToList();
        }

        protected int Count(FilterInfo filterInfo) => Filter(filterInfo).Count();
    }

    public class SpecificationDomainService : EntityService<SpecificationDomain>
    {
        public SpecificationDomainService(IDataContext context) : base(context) { }

        public SpecificationDomain AddSpecDomain(SpecificationDomainDto info) => Add(row => Map(row, info));

        public SpecificationDomain UpdateSpecDomain(SpecificationDomainDto info) => Update(info.Id, row => Map(row, info));

        /// <summary>
        /// Find returns null for an unknown Id, Change then returns null, and the method answers
        /// false without saving.
        /// </summary>
        public bool DeactivateSpecDomain(SpecificationDomainDto info) =>
            Change(Find<SpecificationDomain>(info.Id), row => row.DesactivatedDate = DateTime.Now) != null;

        public List<SpecificationDomain> QuerySpecDomain(int pageIndex, int pageSize, ICollection<SortInfo> sortInfo, FilterInfo filterInfo) =>
            Query(pageIndex, pageSize, sortInfo, filterInfo);

        public SpecificationDomain GetSpecDomain(int id) => Find<SpecificationDomain>(id);

        /// <summary>
        /// Exact match on Code. Several rows can share a code, so a list is returned.
        /// </summary>
        public List<SpecificationDomain> GetSpecDomains(string code) => Rows.Where(x => x.Code == code).ToList();

        public int CountSpecDomain(FilterInfo filterInfo) => Count(filterInfo);

        private static void Map(SpecificationDomain row, SpecificationDomainDto info)
        {
            row.Code = info.Code;
            row.Query = info.Query;
            row.DesactivatedDate = info.DesactivatedDate;
        }
    }

    public class SpecificationTemplateService : EntityService<SpecificationTemplate>
    {
        public SpecificationTemplateService(IDataContext context) : base(context) { }

        public SpecificationTemplate AddSpecTemplate(SpecificationTemplateDto info) => Add(row => Map(row, info));

        public SpecificationTemplate UpdateSpecTemplate(SpecificationTemplateDto info) => Update(info.Id, row => Map(row, info));

        public bool DeactivateSpecTemplate(SpecificationTemplateDto info) =>
            Change(Find<SpecificationTemplate>(info.Id), row => row.DesactivatedDate = DateTime.Now) != null;

        public List<SpecificationTemplate> QuerySpecTemplate(int pageIndex, int pageSize, ICollection<SortInfo> sortInfo, FilterInfo filterInfo) =>
            Query(pageIndex, pageSize, sortInfo, filterInfo);

        public SpecificationTemplate GetSpecTemplate(int id) => Find<SpecificationTemplate>(id);

        public List<SpecificationTemplate> GetSpecTemplate(string code) => Rows.Where(x => x.Code == code).ToList();

        public int CountSpecTemplate(FilterInfo filterInfo) => Count(filterInfo);

        /// <summary>
        /// SpecAttributes in the DTO are not copied. Attributes stay linked through their own
        /// SpecTemplateId, so a template update keeps them.
        /// </summary>
        private static void Map(SpecificationTemplate row, SpecificationTemplateDto info)
        {
            row.Code = info.Code;
            row.Constraint = info.Constraint;
            row.DesactivatedDate = info.DesactivatedDate;
        }
    }

    public class SpecificationAttributeService : EntityService<SpecificationAttribute>
    {
        public SpecificationAttributeService(IDataContext context) : base(context) { }

        public SpecificationAttribute AddSpecAttribute(SpecificationAttributeDto info) => Add(row => Map(row, info));

        public SpecificationAttribute UpdateSpecAttribute(SpecificationAttributeDto info) => Update(info.Id, row => Map(row, info));

        public SpecificationAttribute GetSpecAttribute(int id) => Find<SpecificationAttribute>(id);

        public List<SpecificationAttribute> GetSpecAttribute(string name) => Rows.Where(x => x.Name == name).ToList();

        public int CountSpecAttribute(FilterInfo filterInfo) => Count(filterInfo);

        private static void Map(SpecificationAttribute row, SpecificationAttributeDto info)
        {
            row.Name = info.Name;
            row.SpecTemplateId = info.SpecTemplateId;
            row.DesactivatedDate = info.DesactivatedDate;
        }
    }

    public class SpecificationInstanceService : EntityService<SpecificationInstance>
    {
        public SpecificationInstanceService(IDataContext context) : base(context) { }

        public SpecificationInstance AddSpecInstance(SpecificationInstanceDto info) => Add(row => Map(row, info));

        public SpecificationInstance UpdateSpecInstance(SpecificationInstanceDto info) => Update(info.Id, row => Map(row, info));

        public SpecificationInstance GetSpecInstance(int id) => Find<SpecificationInstance>(id);

        public int CountSpecInstance(FilterInfo filterInfo) => Count(filterInfo);

        private void Map(SpecificationInstance row, SpecificationInstanceDto info)
        {
            // read before set: a reference never loaded does not count as changed when set to null
            _ = (row.SpecTemplate, row.SpecInstanceLeft, row.SpecInstanceRight);
            row.SpecComposed = info.SpecComposed;
            row.Include = info.Include;
            row.Connector = info.Connector;
            // Each reference is reloaded by the Id in the nested DTO. A missing nested DTO or an
            // unknown Id stores null.
            row.SpecTemplate = Find<SpecificationTemplate>(info.SpecTemplate?.Id);
            row.SpecInstanceLeft = Find<SpecificationInstance>(info.SpecInstanceLeft?.Id);
            row.SpecInstanceRight = Find<SpecificationInstance>(info.SpecInstanceRight?.Id);
            // The whole owned list is replaced rather than merged, and a null list stores no
            // values.
            row.SpecInstanceAttributeValues = (info.SpecInstanceAttributeValues ?? new List<SpecificationInstanceAttributeValueDto>())
                .Select(v => new SpecificationInstanceAttributeValue { AttributeCode = v.AttributeCode, Value = v.Value }).ToList();
        }
    }

    public class SpecificationSelectorService : EntityService<SpecificationSelector>
    {
        public SpecificationSelectorService(IDataContext context) : base(context) { }

        public SpecificationSelector AddSelector(SpecificationSelectorDto info) => Add(row => Map(row, info));

        public SpecificationSelector UpdateSelector(SpecificationSelectorDto info) => Update(info.Id, row => Map(row, info));

        public SpecificationSelector GetSelector(int id) => Find<SpecificationSelector>(id);

        public int CountSelector(FilterInfo filterInfo) => Count(filterInfo);

        private void Map(SpecificationSelector row, SpecificationSelectorDto info)
        {
            // Same pre-read as in SpecificationInstanceService.Map, so a DTO without SpecInstance
            // really clears the stored reference, as the selector test checks.
            _ = (row.SpecDomain, row.SpecInstance);
            row.SpecDomain = Find<SpecificationDomain>(info.SpecDomain?.Id);
            row.SpecInstance = Find<SpecificationInstance>(info.SpecInstance?.Id);
        }
    }
}
