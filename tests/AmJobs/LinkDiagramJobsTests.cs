using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Routing;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.Tests.Sd;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>Object relations drawn in the link diagram (Controllers/AM/LinkDiagramController).</summary>
    public class LinkDiagramJobsTests
    {
        [Fact]
        public void RelationsToSeveralTargetsAreMadeWhereAllowedShownInTheDiagramOfTheChosenTypesAndRemoved()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int typeId = db.ExecuteScalar<int>("insert into NodeRelationType (BeginName, EndName, Directional, Cyclic, OneToMany, NodeRelationTypeBehaviorId) values ('runs on', 'runs', 1, 0, 0, 3); select cast(SCOPE_IDENTITY() as int)");
                int source = AmRows.Node(db, AmRows.Unique("App"));
                int linked = AmRows.Node(db, AmRows.Unique("Server"));
                int other = AmRows.Node(db, AmRows.Unique("Server"));
                byte[] svg = Encoding.UTF8.GetBytes("<svg id=\"" + AmRows.Unique("icon") + "\"/>");
                db.Execute("update tblNode set lintIconId = @iconId where intNodeId = @linked",
                    new { iconId = db.ExecuteScalar<int>("insert into tblIcon (txtDesc, Svg) values ('Server', @svg); select cast(SCOPE_IDENTITY() as int)", new { svg }), linked });
                var controller = web.Controller<LinkDiagramController>("Edit");
                controller.Edit(new EditRelationViewModel { SourceObject = new RelationObjectViewModel { Id = source }, TargetObjects = linked.ToString(), RelationTypeId = typeId });

                var result = (JsonResult)controller.Edit(new EditRelationViewModel { SourceObject = new RelationObjectViewModel { Id = source }, TargetObjects = linked + "," + other, RelationTypeId = typeId });

                var data = new RouteValueDictionary(result.Data);
                Assert.Equal(new[] { source.ToString(), other.ToString() }, data["edges"]);
                Assert.Contains(db.ExecuteScalar<string>("select txtName from tblNode where intNodeId = @linked", new { linked }), (string)data["errorMessage"]);
                // The target that failed shows its own icon.
                string icon = System.Net.WebUtility.HtmlDecode(Regex.Match((string)data["errorMessage"], "src='([^']*)'").Groups[1].Value);
                Assert.Equal(svg, ((FileContentResult)TicketJobsTests.Follow(web.Controller<ObjectController>("Icon"), icon)).FileContents);
                web.Controller<LinkDiagramController>("ChangeShownRelations").ChangeShownRelations(source, typeId.ToString());
                var diagramPage = web.Controller<LinkDiagramController>();
                var shown = (PartialViewResult)diagramPage.Index(source, null, null, null);
                Assert.Contains("\"source\":" + source + ",\"target\":" + other, ((ObjectLinkDiagramModel)shown.Model).JsonDiagram);
                Assert.Contains(db.ExecuteScalar<string>("select txtName from tblNode where intNodeId = @other", new { other }), web.Html(diagramPage, shown));
                var objectDetail = web.Controller<ObjectController>("GetDetailContent");
                Assert.Contains("runs " + db.ExecuteScalar<string>("select txtName from tblNode where intNodeId = @source", new { source }), web.Html(objectDetail, objectDetail.GetDetailContent(other, "diary")));

                int relationId = db.QuerySingle<int>("select id from NodeRelation where BeginNodeId = @source and EndNodeId = @other", new { source, other });
                controller.Remove(relationId);
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from NodeRelation where BeginNodeId = @source and RemovedDate is null", new { source }));
                Assert.Contains("Relation removed: runs", web.Html(objectDetail, objectDetail.GetDetailContent(other, "diary")));
            }
        }

        /// <summary>
        /// The diagram's posts (Scripts/linkDiagram.js and the relation's form in its popup) send the token of the diagram's
        /// page; another site's post, without it, makes, removes or hides no relation.
        /// </summary>
        [Fact]
        public void RelationsAreMadeRemovedAndShownOnlyByTheDiagramsOwnPosts()
        {
            foreach (var action in new[] { "Edit", "Remove", "ChangeShownRelations" })
            {
                using (var web = new WebRequest())
                    Assert.False(ForeignRequest.Reaches(web.Controller<LinkDiagramController>(action), "POST"), action);
                using (var web = new WebRequest())
                    Assert.True(ForeignRequest.Reaches(web.Controller<LinkDiagramController>(action), "POST", token: true), action);
            }
        }

        /// <summary>
        /// A relation type unchecked among the Relation types command's boxes (Scripts/linkDiagram.js): the checked types
        /// posted to LinkDiagram/ChangeShownRelations, then the diagram asked again (LinkDiagram/Index), which draws no
        /// relation of the unchecked type; the page checks the boxes of its data-relation-types.
        /// </summary>
        [Fact]
        public void DiagramIsDrawnAgainWithoutARelationTypeUnchecked()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                string insertType = "insert into NodeRelationType (BeginName, EndName, Directional, Cyclic, OneToMany, NodeRelationTypeBehaviorId) values (@name, @name, 1, 0, 0, 3); select cast(SCOPE_IDENTITY() as int)";
                int runsOn = db.ExecuteScalar<int>(insertType, new { name = AmRows.Unique("runs on") }), backs = db.ExecuteScalar<int>(insertType, new { name = AmRows.Unique("backs up") });
                // As the relation type's form does once a type is saved: the persons' types are read again.
                Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation.ObjectRelationService.InvalidateRelationTypesCache();
                int source = AmRows.Node(db, AmRows.Unique("App")), server = AmRows.Node(db, AmRows.Unique("Server")), backup = AmRows.Node(db, AmRows.Unique("Backup"));
                var edit = web.Controller<LinkDiagramController>("Edit");
                edit.Edit(new EditRelationViewModel { SourceObject = new RelationObjectViewModel { Id = source }, TargetObjects = server.ToString(), RelationTypeId = runsOn });
                edit.Edit(new EditRelationViewModel { SourceObject = new RelationObjectViewModel { Id = source }, TargetObjects = backup.ToString(), RelationTypeId = backs });
                web.Controller<LinkDiagramController>("ChangeShownRelations").ChangeShownRelations(source, runsOn + "," + backs);
                string diagram = ((ObjectLinkDiagramModel)((PartialViewResult)web.Controller<LinkDiagramController>().Index(source)).Model).JsonDiagram;
                Assert.Contains("\"target\":" + backup, diagram);

                web.Controller<LinkDiagramController>("ChangeShownRelations").ChangeShownRelations(source, runsOn.ToString());
                var page = web.Controller<LinkDiagramController>();
                var shown = (PartialViewResult)page.Index(source);

                diagram = ((ObjectLinkDiagramModel)shown.Model).JsonDiagram;
                Assert.Contains("\"target\":" + server, diagram);
                Assert.DoesNotContain("\"target\":" + backup, diagram);
                string html = web.Html(page, shown);
                Assert.Contains("data-relation-types=\"" + runsOn + "\"", html);
                Assert.Contains("name=\"showRelationTypeIds\" value=\"" + backs + "\"", html);
            }
        }
    }
}
