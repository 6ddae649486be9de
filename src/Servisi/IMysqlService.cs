/*
 * Contract the controller uses to fetch all activations or the full usage report.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using UsageReport.Modeli;

namespace UsageReport.Servisi
{
    public interface IMysqlService
    {
        Task<List<License>> SveAktivacije();

        Task<List<Report>> KreirajReport();
    }
}
