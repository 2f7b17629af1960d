using System.Web.Mvc;
using Dapper;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;
using SwLibModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM.SwLibModel;

namespace Mimerex.Tests.AmAdminJobs
{
    /// <summary>Asset management settings (Controllers/Admin/SettingsAMController); each test puts back what it changed.</summary>
    public class SettingsAMJobsTests
    {
        [Fact]
        public void GeneralSettingsAndComputerIdentificationAreSavedAndAFolderIsRequiredForSharedFolderDocuments()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var before = (GeneralSettingsModel)((ViewResult)web.Controller<SettingsAMController>("GeneralSettings").GeneralSettings()).Model;
                var identification = (ComputerIdentificationModel)((ViewResult)web.Controller<SettingsAMController>("ComputerIdentification").ComputerIdentification()).Model;
                bool disk = identification.HardDisk.Value, serial = identification.ComputerSerialNumber.Value;
                try
                {
                    int classId = AmRows.Class(db, computer: true);
                    var general = GeneralSettingsModel.Get();
                    general.ShowDomainInComputerName = !before.ShowDomainInComputerName;
                    general.DefaultComputerClassId = classId;
                    general.DocumentSavingType = GeneralSettingsModel.DocumentSavingTypeDatabase;
                    Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsAMController>("GeneralSettings").GeneralSettings(general));
                    Assert.Equal(classId, GeneralSettingsModel.Get().DefaultComputerClassId);
                    Assert.Equal(!before.ShowDomainInComputerName, DbProperty.Show_Domain);

                    identification.HardDisk.Value = !disk;
                    identification.ComputerSerialNumber.Value = !serial;
                    identification.Monitor.Value = true;
                    web.Controller<SettingsAMController>("ComputerIdentification").ComputerIdentification(identification);
                    var saved = (ComputerIdentificationModel)((ViewResult)web.Controller<SettingsAMController>("ComputerIdentification").ComputerIdentification()).Model;
                    Assert.Equal(!disk, saved.HardDisk.Value);
                    Assert.Equal(!serial, saved.ComputerSerialNumber.Value);
                    Assert.Equal(DbProperty.AM_ShowIdentificationByMonitorSerialNumber, saved.Monitor.Value);

                    general.DocumentSavingType = GeneralSettingsModel.DocumentSavingTypeSharedFolder;
                    general.DocumentSharedFolderPath = null;
                    var refused = web.Controller<SettingsAMController>("GeneralSettings");
                    Assert.Contains(Localization.FillInThisField, web.Html(refused, refused.GeneralSettings(general)));
                    var sites = web.Controller<SettingsAMController>("Index");
                    Assert.Contains(Localization.GeneralSettingsForAM, web.Html(sites, sites.Index()));
                }
                finally
                {
                    before.Save();
                    identification.HardDisk.Value = disk;
                    identification.ComputerSerialNumber.Value = serial;
                    identification.Save();
                }
            }
        }

        [Fact]
        public void DetectionAndSoftwareLibrarySettingsOfTheServiceKeepOnlyTheChosenSource()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var detection = (DetectionViewModel)((ViewResult)web.Controller<SettingsAMController>("DetectionSettings").DetectionSettings()).Model;
                detection.SchedEvalActive = true;
                detection.SchedEvalTimeFromString = "1:00";
                detection.SchedEvalTimeToString = "5:30";
                detection.AutoLoadActive = true;
                detection.AutoLoadFolder = @"\\share\detections";
                detection.AutoLoadStorageConStringFake = "DefaultEndpointsProtocol=https;AccountName=mimerex";
                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsAMController>("DetectionSettings").DetectionSettings(detection));
                var service = db.QuerySingle("select SchedEvalActive, SchedEvalTimeTo - SchedEvalTimeFrom span, AutoLoadFolder, AutoLoadStorageConString from Server where IsMimerexService = 1");
                Assert.True((bool)service.SchedEvalActive);
                Assert.Equal(4.5, (double)service.span);
                Assert.Null(service.AutoLoadFolder);
                Assert.Equal("DefaultEndpointsProtocol=https;AccountName=mimerex", (string)service.AutoLoadStorageConString);

                var library = (SwLibViewModel)((ViewResult)web.Controller<SettingsAMController>("SwProductsLibrary").SwProductsLibrary()).Model;
                library.UpdateKindId = SwLibModel.UpdateKind.File;
                library.LoadFromPath = @"\\share\library.xml";
                library.CheckNewLibDays = 7;
                library.SendAnonymously = true;
                library.SendContactEmail = "it@example.com";
                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsAMController>("SwProductsLibrary").SwProductsLibrary(library));
                var page = web.Controller<SettingsAMController>("SwProductsLibrary");
                var result = page.SwProductsLibrary();
                Assert.Contains("value=\"\\\\share\\library.xml\"", web.Html(page, result));
                var saved = (SwLibViewModel)((ViewResult)result).Model;
                Assert.Equal(SwLibModel.UpdateKind.File, saved.UpdateKindId);
                Assert.True(saved.DownloadLib);
                Assert.Null(saved.SendContactEmail);

                detection.AutoLoadFolderActive = true;
                detection.AutoLoadFolder = null;
                var refused = web.Controller<SettingsAMController>("DetectionSettings");
                Assert.Contains("DefaultEndpointsProtocol=https;AccountName=mimerex", web.Html(refused, refused.DetectionSettings(detection)));
            }
        }

        [Fact]
        public void HandoverTeamAlertRepetitionTurnedOffStaysOff()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var handover = ElectronicHandoverFormsModel.Get();
                handover.AlertTeamAutomaticallyRepeat = false;
                handover.AlertTeamAutomaticallyRepeatAfterDays = 2;
                handover.AlertSendingTime = "9";
                var controller = web.Controller<SettingsAMController>("ElectronicHandoverForms");
                Assert.True(controller.ElectronicHandoverForms(handover) is RedirectToRouteResult, WebRequest.Errors(controller));
                Assert.Null(db.ExecuteScalar<int?>("select RepeatTeamAlertAfterDays from TransferConfirmAlertConfig"));
                Assert.False(ElectronicHandoverFormsModel.Get().AlertTeamAutomaticallyRepeat);
            }
        }

        [Fact]
        public void SamAlertRulesHandoverAlertsAndAssetCheckTextsAreSaved()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var sam = (SamAlertRulesModel)((ViewResult)web.Controller<SettingsAMController>("SamAlertRules").SamAlertRules()).Model;
                sam.Rules["1"].Active = sam.Rules["2"].Active = true;
                sam.Rules["2"].AlertAfterDays = 14;
                sam.Notifications["2"].mSubject = "Still missing";
                sam.SendTimeHourString = "6";
                var controller = web.Controller<SettingsAMController>("SamAlertRules");
                controller.ModelState.Add("Config.CheckingDetectPeriod", new ModelState());
                Assert.IsType<RedirectToRouteResult>(controller.SamAlertRules(sam));
                Assert.Equal(14, db.ExecuteScalar<int>("select AlertAfterDays from SamAlertRule where id = 2 and Active = 1"));
                Assert.Equal("Still missing", db.ExecuteScalar<string>("select mSubject from tEmailTemplate where SamAlertRuleId = 2"));
                var rules = web.Controller<SettingsAMController>("SamAlertRules");
                Assert.Contains("Still missing", web.Html(rules, rules.SamAlertRules()));

                var handover = ElectronicHandoverFormsModel.Get();
                handover.AlertTeam = true;
                handover.AlertTeamAfterDays = 3;
                handover.AlertTeamRoleId = 7;
                handover.AlertTeamAutomaticallyRepeat = true;
                handover.AlertTeamAutomaticallyRepeatAfterDays = 2;
                handover.AlertSendingTime = "9";
                handover.TeamMessageChanged = true;
                handover.TeamMessageTemplateSubject = "Unsigned form";
                Assert.IsType<RedirectToRouteResult>(web.Controller<SettingsAMController>("ElectronicHandoverForms").ElectronicHandoverForms(handover));
                var team = db.QuerySingle("select Active, AlertAfterDays, AlertRoleId from TransferConfirmAlertRule where id = @id", new { id = (int)TransferConfirmAlertRule.RuleType.Team });
                Assert.True((bool)team.Active);
                Assert.Equal(7, (int)team.AlertRoleId);
                Assert.Equal("Unsigned form", ElectronicHandoverFormsModel.Get().TeamMessageTemplateSubject);
                Assert.Equal(2, db.ExecuteScalar<int>("select RepeatTeamAlertAfterDays from TransferConfirmAlertConfig"));
                handover.AlertSendingTime = "late";
                var refused = web.Controller<SettingsAMController>("ElectronicHandoverForms");
                Assert.Contains("Unsigned form", web.Html(refused, refused.ElectronicHandoverForms(handover)));
                Assert.Contains("Still missing", web.Html(refused, refused.EditEhfMessageTemplate("Sign it", "Still missing", TransferConfirmAlertRule.RuleType.Team)));
                Assert.Contains("Recheck", web.Html(refused, refused.EditSamAlertNotification("Recheck", "Detect it", 2)));

                var check = new AssetCheckSettingsModel { Subject = "Check your assets", FormText = "<p>Confirm</p><script>x()</script>", From = "" };
                web.Controller<SettingsAMController>("WebBasedAssignedAssetCheck").WebBasedAssignedAssetCheck(check);
                Assert.Equal("Check your assets", tString.GetString(77));
                Assert.DoesNotContain("script", tString.GetString(76));
                Assert.Equal(DbProperty.MimerexStandardSenderAddress, DbProperty.Inventory_SenderAddress);
            }
            using (var web = new WebRequest("admin"))
            {
                var page = web.Controller<SettingsAMController>("WebBasedAssignedAssetCheck");
                Assert.Contains("Check your assets", web.Html(page, page.WebBasedAssignedAssetCheck()));
            }
        }
    }
}
