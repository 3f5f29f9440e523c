/*
 * Turns a grid request's paging, sort string and filter into a result: GetResult filters the
 * query, counts the filtered rows, orders them from the parsed sort string and then takes one
 * page. The count is taken before paging, so Total gives the full filtered size for the pager
 * while Data holds only the requested page. Any exception is returned as a KendoResponse carrying
 * the innermost exception's message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASALIX.Models.Filter
{
    /// <summary>
    /// For Kendo Server-Side processing I achieve filtering, ordering, and paging from
    /// the request of the data control and return a data set plus a total for the paging
    /// button controls
    /// </summary>
    public class KendoRequest
    {
        /// <summary>
        /// One-based page number; with pageSize 10, page 3 skips 30 rows and takes the next 10.
        /// </summary>
        public int page { get; set; }
        public int pageSize { get; set; }
        public string sort { get; set; }
        public KendoFilter filter { get; set; }
        public List<Sort> Sorts { get; set; }

        /// <summary>
        /// Parses sort such as "name-asc~id-desc" into two Sort entries, splitting items on '~' and
        /// each item on '-'. An item without '-' throws, which GetResult reports through Errors; a
        /// null or empty sort leaves Sorts null.
        /// </summary>
        public void SetSorts()
        {
            if (!string.IsNullOrEmpty(sort))
            {
                var sortArray = sort.Split('~');
                Sorts = new List<Sort>();
                foreach (var sortitem in sortArray)
                {
                    Sorts.Add(new Sort() { field = sortitem.Split('-')[0], dir = sortitem.Split('-')[1] });
                }
            }
            else {
                Sorts = null;
            }
        }
        public KendoResponse<T> GetResult<T>(IQueryable<T> query) where T : class
        {
            try
            {
                var results = filter == null ? query : filter.FilterIQueryable<T>(query);
                var total = results.Count();
                SetSorts();
                if (Sorts != null)
                {
                    foreach (Sort _sort in Sorts)
                    {
                        // Any dir other than "asc" sorts descending. Each sort after the first
                        // orders the rows that tie on the ones before it.
                        if (_sort != Sorts[0])
                            results = results.ThenByProperty(_sort.field, _sort.dir != "asc");
                        else if (_sort.dir == "asc")
                            results = results.OrderByProperty(_sort.field);
                        else
                            results = results.OrderByDescProperty(_sort.field);
                    }
                }
                else
                {
                    // Without a sort, paged results are ordered by "id" descending so that Skip
                    // and Take run on a defined order; unpaged results keep the query's order.
                    if (pageSize>0)
                     results = results.OrderByDescProperty("id");
                }
                IList<T> list;
                // A pageSize of zero or less returns every filtered row.
                if (pageSize > 0)
                    list = results
                            .Skip((page - 1) * pageSize)
                            .Take(pageSize)
                            .ToList();
                else
                    list = results.ToList();
              
                return new KendoResponse<T>() { Total = total, Data = list };
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null)
                    ex = ex.InnerException;
                return new KendoResponse<T>() { Total = 0, Errors = ex.Message };
           }
        }
    }
    public class KendoResponse<T> where T : class
    {
        public IList<T> Data { get; set; }
        public int Total { get; set; }

        public string Errors { get; set; }
    }

    public class Sort
    {
        public string field { get; set; }
        public string dir { get; set; }
    }
}
