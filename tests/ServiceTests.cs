/*
 * Checks the application service against a real SQLite file. Each write goes through one service
 * and each read through a new one, so results come back from the database and not from objects the
 * writing context still tracks. Store builds the shared fixture used by the nested-instance,
 * selector and ComposeFilter tests. Spaces collapses the runs of blanks in composed SQL so that
 * expected strings can be written with single spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VallaLio.Business.Spec.Data.Context;
using VallaLio.Business.Spec.Domain.SpecContext;
using VallaLio.Business.Spec.Service.SpecContext;
using VallaLio.Seed.NLayer.Data;
using Xunit;

namespace Spec.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets its own empty database
        /// file.
        /// </summary>
        private readonly string db = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        /// <summary>
        /// A fresh context per call. SpecContext creates the schema on first use of a new file.
        /// </summary>
        private SpecificationApplicationService NewService() => new SpecificationApplicationService { SpecCtx = new SpecContext(db) };

        private static string Spaces(string text) => Regex.Replace(text, " +", " ");

        private (SpecificationSelectorDto, SpecificationInstanceDto, SpecificationInstanceDto) Store(SpecificationApplicationService service)
        {
            // Year is deactivated and no instance gives it a value, so the expected SQL keeps
            // {Year} as written while ({Regions}) is filled.
            var domain = service.AddSpecificationDomain(new SpecificationDomainDto { Code = "D", Query = "SELECT {TOPX}* FROM Sales WHERE 1=1" });
            var template = service.AddSpecificationTemplate(new SpecificationTemplateDto { Code = "T", Constraint = "Region {INCLUDE} ({Regions}) {Year}" });
            service.AddSpecificationAttribute(new SpecificationAttributeDto { Name = "Regions", SpecTemplateId = template.Id });
            service.AddSpecificationAttribute(new SpecificationAttributeDto { Name = "Year", SpecTemplateId = template.Id, DesactivatedDate = DateTime.Now });
            SpecificationInstanceDto Plain(bool include, string regions) => service.AddSpecificationInstance(new SpecificationInstanceDto
            {
                SpecTemplate = template, Include = include,
                SpecInstanceAttributeValues = { new SpecificationInstanceAttributeValueDto { AttributeCode = "Regions", Value = regions } }
            });
            SpecificationInstanceDto Composed(SpecificationInstanceDto left, string connector, SpecificationInstanceDto right) =>
                service.AddSpecificationInstance(new SpecificationInstanceDto { SpecComposed = true, SpecInstanceLeft = left, Connector = connector, SpecInstanceRight = right });
            var include = Plain(true, "'N','S'");
            var exclude = Plain(false, "'W'");
            // The include instance appears twice, in (include OR exclude) AND include, giving four
            // instances in all.
            var instance = Composed(Composed(include, "OR", exclude), "AND", include);
            return (service.AddSpecificationSelector(new SpecificationSelectorDto { SpecDomain = domain, SpecInstance = instance }), include, exclude);
        }

        [Fact]
        public void DomainsAreStoredUpdatedAndDeactivated()
        {
            var service = NewService();
            var added = service.AddSpecificationDomain(new SpecificationDomainDto { Code = "D1", Query = "SELECT {TOPX}* FROM T WHERE 1=1" });
            service.UpdateSpecificationDomain(new SpecificationDomainDto { Id = added.Id, Code = "D2", Query = "Q" });
            // Deactivate comes after Update because Update copies the DTO's null DesactivatedDate;
            // the other order would reactivate the row.
            Assert.True(service.DeactivateSpecificationDomain(added));

            var read = NewService();
            var stored = read.GetSpecificationDomain(added.Id);
            Assert.Equal(("D2", "Q"), (stored.Code, stored.Query));
            Assert.NotNull(stored.DesactivatedDate);
            Assert.Equal(added.Id, read.GetSpecificationDomains("D2").Single().Id);
            // An unknown Id yields null, not an exception.
            Assert.Null(read.GetSpecificationDomain(added.Id + 1));
        }

        [Fact]
        public void TemplateListsItsAttributesAndAttributeIsDeactivatedByUpdate()
        {
            var service = NewService();
            var template = service.AddSpecificationTemplate(new SpecificationTemplateDto { Code = "T", Constraint = "C {INCLUDE} ({A})" });
            var a = service.AddSpecificationAttribute(new SpecificationAttributeDto { Name = "A", SpecTemplateId = template.Id });
            var b = service.AddSpecificationAttribute(new SpecificationAttributeDto { Name = "B", SpecTemplateId = template.Id });
            // An attribute is deactivated through Update with a date set, since attributes have no
            // Deactivate method.
            b.DesactivatedDate = new DateTime(2026, 1, 2);
            service.UpdateSpecificationAttribute(b);
            // The template update carries no attributes, yet both stay linked because Map ignores
            // SpecAttributes.
            service.UpdateSpecificationTemplate(new SpecificationTemplateDto { Id = template.Id, Code = "T2", Constraint = "C" });

            var read = NewService();
            var stored = read.GetSpecificationTemplates("T2").Single();
            Assert.Equal(new[] { ("A", (DateTime?)null), ("B", new DateTime(2026, 1, 2)) }, stored.SpecAttributes.OrderBy(x => x.Name).Select(x => (x.Name, x.DesactivatedDate)));
            Assert.Equal("A", read.GetSpecificationAttribute(a.Id).Name);
            Assert.Equal(b.Id, read.GetSpecificationAttributes("B").Single().Id);
            // SpecTemplateId is an int, so this exercises the ToString comparison in Filter.
            Assert.Equal(2, read.CountSpecificationAttribute(new FilterInfo { FieldName = "SpecTemplateId", Value = template.Id.ToString() }));
            Assert.True(read.DeactivateSpecificationTemplate(stored));
            Assert.NotNull(read.GetSpecificationTemplate(template.Id).DesactivatedDate);
        }

        [Fact]
        public void QueryFiltersSortsAndPages()
        {
            var service = NewService();
            foreach (var (code, query) in new[] { ("B", "1"), ("A", "2"), ("B", "3"), ("C", "4") })
            {
                service.AddSpecificationDomain(new SpecificationDomainDto { Code = code, Query = query });
            }
            // Code descending, then Query ascending, orders the four rows C4, B1, B3, A2.
            var sort = new[] { new SortInfo { FieldName = "Code", Descending = true }, new SortInfo { FieldName = "Query" } };

            Assert.Equal(new[] { "C", "B" }, service.QuerySpecificationDomain(0, 2, sort, null).Select(x => x.Code));
            Assert.Equal(new[] { "3", "2" }, service.QuerySpecificationDomain(1, 2, sort, null).Select(x => x.Query));
            // In default Id order, page 1 of size 3 skips three rows and leaves only the fourth.
            Assert.Equal(new[] { "4" }, service.QuerySpecificationDomain(1, 3, null, null).Select(x => x.Query));
            var byCode = new FilterInfo { FieldName = "Code", Value = "B" };
            // Default Id order keeps the two B rows in insertion order.
            Assert.Equal(new[] { "1", "3" }, service.QuerySpecificationDomain(0, 5, null, byCode).Select(x => x.Query));
            Assert.Equal(2, service.CountSpecificationDomain(byCode));
            Assert.Equal(4, service.CountSpecificationDomain(null));
        }

        [Fact]
        public void UpdateOfMissingIdThrowsAndDeactivateAnswersFalse()
        {
            var service = NewService();
            // Id 9 does not exist in the fresh database, so every Update throws and both
            // Deactivate calls return false.
            Assert.Contains("not stored", Assert.Throws<Exception>(() => service.UpdateSpecificationDomain(new SpecificationDomainDto { Id = 9 })).Message);
            Assert.Throws<Exception>(() => service.UpdateSpecificationTemplate(new SpecificationTemplateDto { Id = 9 }));
            Assert.Throws<Exception>(() => service.UpdateSpecificationAttribute(new SpecificationAttributeDto { Id = 9 }));
            Assert.Throws<Exception>(() => service.UpdateSpecificationInstance(new SpecificationInstanceDto { Id = 9 }));
            Assert.Throws<Exception>(() => service.UpdateSpecificationSelector(new SpecificationSelectorDto { Id = 9 }));
            Assert.False(service.DeactivateSpecificationDomain(new SpecificationDomainDto { Id = 9 }));
            Assert.False(service.DeactivateSpecificationTemplate(new SpecificationTemplateDto { Id = 9 }));
        }
    
        [Fact]
        public void NestedInstanceReadsBackWholeAndUpdateReplacesValues()
        {
            var service = NewService();
            var (selector, include, exclude) = Store(service);
            // include is shared by both composed instances, so the change must show up at both
            // places in the read-back tree.
            include.Include = false;
            include.SpecInstanceAttributeValues = new List<SpecificationInstanceAttributeValueDto> { new SpecificationInstanceAttributeValueDto { AttributeCode = "Regions", Value = "'E'" } };
            service.UpdateSpecificationInstance(include);

            var read = NewService();
            var outer = read.GetSpecificationInstance(selector.SpecInstance.Id);
            Assert.Equal(("AND", "OR", include.Id), (outer.Connector, outer.SpecInstanceLeft.Connector, outer.SpecInstanceRight.Id));
            var plain = outer.SpecInstanceLeft.SpecInstanceRight;
            // The template of a plain instance reads back with both of its attributes, the
            // deactivated one included.
            Assert.Equal((exclude.Id, (bool?)false, "'W'", 2), (plain.Id, plain.Include, plain.SpecInstanceAttributeValues.Single().Value, plain.SpecTemplate.SpecAttributes.Count));
            Assert.Equal((bool?)false, outer.SpecInstanceRight.Include);
            Assert.Equal("'E'", outer.SpecInstanceLeft.SpecInstanceLeft.SpecInstanceAttributeValues.Single().Value);
            // Four instances: include, exclude, the OR node and the outer AND node.
            Assert.Equal(4, read.CountSpecificationInstance(null));
        }

        [Fact]
        public void SelectorReadsBackWithDomainAndInstanceAndUpdates()
        {
            // Written through one service, then read and updated through another.
            var (selector, _, exclude) = Store(NewService());
            var read = NewService();
            var stored = read.GetSpecificationSelector(selector.Id);
            Assert.Equal(("D", "OR"), (stored.SpecDomain.Code, stored.SpecInstance.SpecInstanceLeft.Connector));
            // Repoints the selector at the plain exclude instance; only its Id matters to Map.
            stored.SpecInstance = exclude;
            read.UpdateSpecificationSelector(stored);
            Assert.Equal("'W'", NewService().GetSpecificationSelector(selector.Id).SpecInstance.SpecInstanceAttributeValues.Single().Value);
            Assert.Equal(1, read.CountSpecificationSelector(null));
            // A DTO with no SpecInstance clears the stored reference.
            NewService().UpdateSpecificationSelector(new SpecificationSelectorDto { Id = selector.Id, SpecDomain = stored.SpecDomain });
            Assert.Null(NewService().GetSpecificationSelector(selector.Id).SpecInstance);
        }
    
        [Fact]
        public void ComposeFilterFillsTopAndNestedConstraintsFromStoredRows()
        {
            var (selector, _, _) = Store(NewService());
            var read = NewService();
            // With limit 5, {TOPX} becomes TOP (5). The composed tree is wrapped in parentheses
            // and joined to the domain query by AND, and each side renders its Regions list behind
            // IN or NOT IN.
            Assert.Equal("SELECT TOP (5) * FROM Sales WHERE 1=1 AND ( ( Region IN ('N','S') {Year} OR Region NOT IN ('W') {Year} ) AND Region IN ('N','S') {Year} )",
                Spaces(read.ComposeFilter(selector.Id, 5)));
            // Without a limit, {TOPX} is removed.
            Assert.StartsWith("SELECT * FROM Sales WHERE 1=1 AND (", Spaces(read.ComposeFilter(selector.Id)));
            // An Id past the only stored selector gives null.
            Assert.Null(read.ComposeFilter(selector.Id + 1));
        }

        [Fact]
        public void ComposeFilterAppendsExtraInstancesBehindTheirConnectors()
        {
            var service = NewService();
            var (selector, include, exclude) = Store(service);
            // A selector over a single plain instance, whose constraint is not wrapped in
            // parentheses.
            var plain = service.AddSpecificationSelector(new SpecificationSelectorDto { SpecDomain = selector.SpecDomain, SpecInstance = exclude });
            var read = NewService();
            // The key is a DTO read through the same service that composes the filter, and its
            // value is the connector placed before it.
            var extra = new Dictionary<SpecificationInstanceDto, string> { [read.GetSpecificationInstance(include.Id)] = "OR" };
            Assert.Equal("SELECT TOP (1) * FROM Sales WHERE 1=1 AND Region NOT IN ('W') {Year} OR Region IN ('N','S') {Year}", Spaces(read.ComposeFilter(plain.Id, extra, 1)));
        }
    }
}
