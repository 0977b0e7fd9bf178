/*
 * Contract for recording analytic events, counting them over time or per stream, and listing keys.
 */
using TalvoVia.Shared.Data;

namespace TalvoVia.Core.Analytic
{
    public interface IAnalyticRepository
    {
        Task Record(AnalyticDTO data);
        Task<double[][]> Query(AnalyticQueryDTO query);
        Task<double[]> Categorize(AnalyticQueryDTO query);
        Task<AnalyticInfoDTO[]> GetInfo();
    }
}
