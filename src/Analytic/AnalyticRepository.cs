/*
 * Stores analytic events and answers counting queries over them. Record writes one row per event,
 * keeping the first two filter key/value pairs in fixed columns and any further pairs as child
 * filter rows. Query and Categorize read events through GetStream, which selects a key's events in
 * an inclusive time window and narrows them by filters found in any of those three places. They
 * then count the events in memory, either by time bucket or in total. GetInfo lists each recorded
 * key with its filter names and the values seen for them. Every method opens and disposes its own
 * database context.
 */
using Framework.Core.DB;
using Microsoft.EntityFrameworkCore;
using TalvoVia.Shared.Data;

namespace TalvoVia.Core.Analytic
{
    public class AnalyticRepository : IAnalyticRepository
    {
        /// <summary>
        /// Source of the database contexts; each method disposes the context it gets from here.
        /// </summary>
        private readonly IDbRepository<DynamicDbContext> m_dbRepo;

        public AnalyticRepository(IDbRepository<DynamicDbContext> dbRepo)
        {
            m_dbRepo = dbRepo;
        }

        public async Task Record(AnalyticDTO data)
        {
            using (var ctx = await m_dbRepo.GetCtx())
            {
                // Checked after the context is opened, so an empty key still opens and then
                // disposes a context before throwing.
                if (string.IsNullOrEmpty(data.Key))
                    throw new Exception("Empty analytic key!");

                // Time is stamped here in UTC rather than taken from the caller, and query windows
                // are compared against this value.
                var dbData = new AnalyticItem() { Time = DateTime.UtcNow, Key = data.Key, };
                if (data.Filters != null)
                {
                    // Example: four filters put the first two in FilterKey1/FilterValue1 and
                    // FilterKey2/FilterValue2 and the other two in child filter rows, while a
                    // single filter fills only the first slot.
                    if (data.Filters.Length >= 1)
                    {
                        dbData.FilterKey1 = data.Filters[0].Key;
                        dbData.FilterValue1 = data.Filters[0].Value;
                    }
                    if (data.Filters.Length >= 2)
                    {
                        dbData.FilterKey2 = data.Filters[1].Key;
                        dbData.FilterValue2 = data.Filters[1].Value;
                    }
                    if (data.Filters.Length > 2)
                    {
                        dbData.Filters = data.Filters.Skip(2).Select((x) => new AnalyticFilter { Key = x.Key, Value = x.Value }).ToList();
                    }
                }

                ctx.DB.Add(dbData);
                await ctx.DB.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Returns one array per stream, in stream order, each holding event counts per bucket of
        /// TimeStep minutes.
        /// </summary>
        public async Task<double[][]> Query(AnalyticQueryDTO query)
        {
            if (query == null || query.Streams == null || query.Streams.Length == 0) 
                throw new ArgumentException();
            // A zero or negative step would never advance curTime, so the bucket loop below would
            // not end.
            if (query.TimeFrom == query.TimeTo || query.TimeStep <= 0)
                throw new ArgumentException();

            List<double[]> result = new List<double[]>();
            foreach (var stream in query.Streams)
            {
                var data = await GetStream(stream, query.TimeFrom, query.TimeTo);
                List<double> values = new List<double>();
                var curTime = query.TimeFrom;
                // Buckets are half-open [curTime, nextTime) and keep starting while curTime is at
                // most TimeTo. Example: 10:00 to 11:00 with step 30 gives buckets at 10:00, 10:30
                // and 11:00, and the last counts only events stamped exactly 11:00 because
                // GetStream stops there. If TimeFrom is after TimeTo, that stream's array is
                // empty.
                while (curTime <= query.TimeTo)
                {
                    var nextTime = curTime.AddMinutes(query.TimeStep);
                    // Counts over the list already loaded for this stream, so each bucket rescans
                    // it in memory instead of querying again.
                    var nCount = data.Where((obj) => obj.Time >= curTime && obj.Time < nextTime).Count();
                    values.Add(nCount);
                    curTime = nextTime;
                }
                result.Add(values.ToArray());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns one total count per stream for the whole window, in stream order; TimeStep only
        /// has to be non-zero because no buckets are built.
        /// </summary>
        public async Task<double[]> Categorize(AnalyticQueryDTO query)
        {
            if (query == null || query.Streams == null || query.Streams.Length == 0) 
                throw new ArgumentException();
            if (query.TimeFrom == query.TimeTo || query.TimeStep == 0)
                throw new ArgumentException();

            List<double> result = new List<double>();
            foreach (var stream in query.Streams)
            {
                // Unlike Query, a stream with an empty key is rejected here before any database
                // read.
                if (string.IsNullOrEmpty(stream.Key))
                    throw new ArgumentException();
                var data = await GetStream(stream, query.TimeFrom, query.TimeTo);
                result.Add(data.Count);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Selects events with the stream's key whose Time lies in [timeFrom, timeTo], both ends
        /// included, with their child filter rows loaded.
        /// </summary>
        private async Task<List<AnalyticItem>> GetStream(AnalyticDTO stream, DateTime timeFrom, DateTime timeTo)
        {
            using (var ctx = await m_dbRepo.GetCtx())
            {
                IQueryable<AnalyticItem> qry = ctx.DB.GetTbl<AnalyticItem>().Where((obj) =>
                    obj.Key == stream.Key && obj.Time >= timeFrom && obj.Time <= timeTo
                    ).Include(obj => obj.Filters);

                if (stream.Filters != null)
                {
                    // Each filter adds another Where, so every filter must match. A filter with a
                    // value matches when that key/value pair is in either fixed slot or among the
                    // child rows; a null value only requires the key to be present in any of them.
                    foreach (var iter in stream.Filters)
                    {
                        if (iter.Value != null)
                            qry = qry.Where((obj) => (obj.FilterKey1 == iter.Key && obj.FilterValue1 == iter.Value) 
                                || (obj.FilterKey2 == iter.Key && obj.FilterValue2 == iter.Value) 
                                || obj.Filters.Any((obj2) => obj2.Key == iter.Key && obj2.Value == iter.Value));
                        else
                            qry = qry.Where((obj) => obj.FilterKey1 == iter.Key || obj.FilterKey2 == iter.Key || obj.Filters.Any((obj2) => obj2.Key == iter.Key));
                    }
                }

                return await qry.ToListAsync();
            }
        }

        /// <summary>
        /// Builds one entry per distinct recorded key with its filter names and known values,
        /// running several queries per key and per filter on one context.
        /// </summary>
        public async Task<AnalyticInfoDTO[]> GetInfo()
        {
            List<AnalyticInfoDTO> result = new List<AnalyticInfoDTO>();

            using (var ctx = await m_dbRepo.GetCtx())
            {
                var keys = await ctx.DB.GetTbl<AnalyticItem>().Select((obj) => obj.Key).Distinct().ToListAsync();
                foreach (var key in keys)
                {
                    var info = new AnalyticInfoDTO() { Key = key, };
                    result.Add(info);

                    List<string> filters = new List<string>();
                    // Filter names are gathered from slot 1, slot 2 and the child rows by separate
                    // queries, each made distinct on its own.
                    filters.AddRange(await ctx.DB.GetTbl<AnalyticItem>().Where((obj) => obj.Key == key).Select((obj) => obj.FilterKey1).Where((obj) => obj != null).Distinct().ToListAsync());
                    filters.AddRange(await ctx.DB.GetTbl<AnalyticItem>().Where((obj) => obj.Key == key).Select((obj) => obj.FilterKey2).Where((obj) => obj != null).Distinct().ToListAsync());
                    filters.AddRange(await ctx.DB.GetTbl<AnalyticItem>().Where((obj) => obj.Key == key)
                        .Include((obj) => obj.Filters).SelectMany((obj) => obj.Filters).Select((obj) => obj.Key).Distinct().ToListAsync());

                    // The entry is already in the result, so a key without filters is returned
                    // with Filters left unset.
                    if (!filters.Any()) continue;

                    List<AnalyticFilterInfoDTO> resultFilters = new List<AnalyticFilterInfoDTO>();
                    foreach (var filter in filters)
                    {
                        var filterInfo = new AnalyticFilterInfoDTO() { Key = filter, };
                        List<string> values = new List<string>();
                        // Values come from the first source that has any: slot 1, then slot 2,
                        // then the child rows.
                        values.AddRange(await ctx.DB.GetTbl<AnalyticItem>().Where((obj) => obj.Key == key && obj.FilterKey1 == filter).Select((obj) => obj.FilterValue1).Where((obj) => obj != null).Distinct().ToListAsync());
                        if (!values.Any())
                            values.AddRange(await ctx.DB.GetTbl<AnalyticItem>().Where((obj) => obj.Key == key && obj.FilterKey2 == filter).Select((obj) => obj.FilterValue2).Where((obj) => obj != null).Distinct().ToListAsync());
                        if (!values.Any())
                            values.AddRange(await ctx.DB.GetTbl<AnalyticItem>().Where((obj) => obj.Key == key)
                                .Include((obj) => obj.Filters).SelectMany((obj) => obj.Filters).Where((obj) => obj.Key == filter).Select((obj) => obj.Value).Where((obj) => obj != null).Distinct().ToListAsync());

                        // All-numeric values are sorted by number, e.g. 10, 2, 33 become 2, 10,
                        // 33, and with more than ten Values stays unset. An empty list passes this
                        // check and yields an empty array. Non-numeric values keep query order.
                        if (values.All((obj) => double.TryParse(obj, out _)))
                        {
                            if (values.Count <= 10)
                                filterInfo.Values = values.OrderBy((obj) => double.Parse(obj)).ToArray();
                            // dont send more than 10 values - it's probably dynamic variable, better not to flood user with values
                        }
                        else
                            filterInfo.Values = values.ToArray();

                        resultFilters.Add(filterInfo);
                    }
                    info.Filters = resultFilters.ToArray();
                }
            }

            return result.ToArray();
        }
    }
}
