/*
 * Reads and writes the software library settings as one SwLibModel. Reads map Server columns to
 * model names through column aliases, and writes map them through matching parameter names. The
 * read takes top 1 of the rows flagged IsMimerexService and returns null when no row is flagged,
 * while the update writes every flagged row. Each method opens a ConnectionScope and passes its
 * Transaction to Dapper.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    /// <summary>
    /// Software library settings are stored on the Server row flagged as the Mimerex service.
    /// </summary>
    public class ServerRepository : IServerRepository
    {
        public SwLibModel GetSwLibSetting()
        {
            // Aliases rename the Server columns to SwLibModel property names so Dapper can fill
            // the model; for example, SwlibSendAnon becomes SendAnonymously.
            const string sql = @"select top 1 
                                SwLibDownloadLib DownloadLib,
                                SwlibEvalAllDetAfterDownload EvalAllDetAfterDownload,	
                                SwlibCheckNewLibDays CheckNewLibDays,
                                SwLibSendAddUnknownReq SendAddUnknownReq,
                                SwLibSearchUnknownSW SearchUnknownSW,
                                SwlibSendAnon SendAnonymously,
                                SwLibSendContactEmail SendContactEmail,
                                SwLibLoadFromPath LoadFromPath
                    from Server where IsMimerexService = 1";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.QueryFirstOrDefault<SwLibModel>(sql, null, connectionScope.Transaction);
            }
        }

        public void UploadSwLibSettings(SwLibModel model)
        {
            // Parameter names are the model's property names, the same names the read aliases to,
            // so a model loaded by GetSwLibSetting goes back to the same columns.
            const string sql = @"update Server set 
	                            SwLibDownloadLib = @DownloadLib,
                                SwlibEvalAllDetAfterDownload = @EvalAllDetAfterDownload,	
                                SwlibCheckNewLibDays = @CheckNewLibDays,
                                SwLibSendAddUnknownReq = @SendAddUnknownReq,
                                SwLibSearchUnknownSW = @SearchUnknownSW,
                                SwlibSendAnon = @SendAnonymously,
                                SwLibSendContactEmail = @SendContactEmail,
                                SwLibLoadFromPath = @LoadFromPath
                            where IsMimerexService = 1";
            using (var connectionScope = ConnectionScope.Get())
            {
                connectionScope.Connection.Execute(sql, new
                {
                    model.DownloadLib,
                    model.EvalAllDetAfterDownload,
                    model.CheckNewLibDays,
                    model.SendAddUnknownReq,
                    model.SearchUnknownSW,
                    model.SendAnonymously,
                    model.SendContactEmail,
                    model.LoadFromPath
                }, connectionScope.Transaction);
            }
        }
    }
}
