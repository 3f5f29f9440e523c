using System;
using System.Data.Entity;
using System.Linq;
using BRASALIX.Models;
using Xunit;

namespace BriveVex.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void EveryEntitySetReadsFromTheSchema()
        {
            using (new TestDb())
            {
                var context = new BRASALIXEntities();
                foreach (var set in context.GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
                    Assert.Empty((System.Collections.IEnumerable)set.GetValue(context));
            }
        }
    }
}
