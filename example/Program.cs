/*
 * Stores a domain, a template with two attributes, three plain instances and one composed
 * instance, then prints the SQL that ComposeFilter builds for the selector. Each plain instance
 * fills the template's named slots from its attribute values and takes its {INCLUDE} form from
 * Include. The composed instance joins north and west with OR, and the selector pairs that tree
 * with the domain's base query.
 */
using System;
using System.Collections.Generic;
using VallaLio.Business.Spec.Domain.SpecContext;
using VallaLio.Business.Spec.Service.SpecContext;

var service = new SpecificationApplicationService();
var domain = service.AddSpecificationDomain(new SpecificationDomainDto { Code = "SALES", Query = "SELECT {TOPX}* FROM Sales WHERE Year = 2026" });
var template = service.AddSpecificationTemplate(new SpecificationTemplateDto { Code = "REGION_CHANNEL", Constraint = "Region {INCLUDE} ({Regions}) AND Channel = {Channel}" });
service.AddSpecificationAttribute(new SpecificationAttributeDto { Name = "Regions", SpecTemplateId = template.Id });
service.AddSpecificationAttribute(new SpecificationAttributeDto { Name = "Channel", SpecTemplateId = template.Id });

// Local helper. The collection initializer syntax adds to the list that each DTO already creates,
// so the values need no new list.
SpecificationInstanceDto Plain(bool include, string regions, string channel) => service.AddSpecificationInstance(new SpecificationInstanceDto
{
    SpecTemplate = template,
    Include = include,
    SpecInstanceAttributeValues =
    {
        new SpecificationInstanceAttributeValueDto { AttributeCode = "Regions", Value = regions },
        new SpecificationInstanceAttributeValueDto { AttributeCode = "Channel", Value = channel }
    }
});

var north = Plain(true, "'N', 'NE'", "'WEB'");
var west = Plain(false, "'W'", "'SHOP'");
var south = Plain(true, "'S'", "'PHONE'");
// Only the Ids of the two sides are used when the instance is stored.
var both = service.AddSpecificationInstance(new SpecificationInstanceDto { SpecComposed = true, SpecInstanceLeft = north, Connector = "OR", SpecInstanceRight = west });
var selector = service.AddSpecificationSelector(new SpecificationSelectorDto { SpecDomain = domain, SpecInstance = both });

var reader = new SpecificationApplicationService();
Console.WriteLine(reader.ComposeFilter(selector.Id));
Console.WriteLine(reader.ComposeFilter(selector.Id, 10));
Console.WriteLine(reader.ComposeFilter(selector.Id, new Dictionary<SpecificationInstanceDto, string> { [reader.GetSpecificationInstance(south.Id)] = "OR" }));
