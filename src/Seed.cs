/*
 * Defines the data-access abstraction the services use, the paging and filtering parameters, and
 * the exception raised for business-rule failures.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace VallaLio.Seed.NLayer.Data
{
    public interface IDataContext
    {
        DbSet<T> Set<T>() where T : class;
        int SaveChanges();
    }

    public class SortInfo
    {
        public string FieldName { get; set; }
        public bool Descending { get; set; }
    }

    public class FilterInfo
    {
        /// <summary>
        /// Matched for equality against Value; a non-string field is compared through its ToString.
        /// </summary>
        public string FieldName { get; set; }
        public string Value { get; set; }
    }
}

namespace VallaLio.Seed.NLayer.ExceptionHandling
{
    public class BusinessRulesException : Exception
    {
        public BusinessRulesException(string message) : base(message) { }
    }
}
