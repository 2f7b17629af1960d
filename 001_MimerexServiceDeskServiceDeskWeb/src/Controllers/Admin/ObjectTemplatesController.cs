/*
 * Serves the admin pages for object templates: creating a template object, changing the type
 * (class) of one or more templates, deleting them, and editing type details such as name and icon.
 * Data work goes through two repositories and the static Mimerex.API.AM.Object calls. Forms come
 * back as partial views, and saves answer with small JSON values. Index picks between the table
 * (Lists) and the tree (SearchTree) from a per-user setting that each of those two actions writes,
 * so the last chosen view is remembered. The table is built in two requests: a POST to Lists
 * stores the model in TempData under its view GUID and returns that GUID, and a GET to Lists with
 * that GUID renders it.
 */
using Mimerex.API.AM.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectTemplates;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using tblNode = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
  /// <summary>
  /// Actions marked OverrideAuthorization drop this class-level role check and keep only the
  /// authorization filters declared on the action itself. The Create POST, Edit, Delete,
  /// EditTypeDetail and ObjectTypeNameExists keep the check.
  /// </summary>
  [AccessAuthorize(Roles = "Administrator,AssetAdministrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
  public class ObjectTemplatesController : Infrastructure.Controller
  {
    /// <summary>
    /// Each controller instance builds its own repositories through these field initializers. Both
    /// are public, non-readonly fields, so they can be replaced after construction.
    /// </summary>
    public IObjectRepository objectRepository = new ObjectRepository();
    public IObjectTypeRepository objectTypeRepository = new ObjectTypeRepository();

    public ObjectTemplatesController() : base (Models.SiteIds.Objects, Models.AppIds.Admin) { }

    #region main actions

    [OverrideAuthorization]
    [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
    public ActionResult Index(int? id = null)
    {
      ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");

      // Lists writes true and SearchTree writes false to this setting, so Index reopens whichever
      // view was used last; id is passed only to the tree.
      if (CurrentUserSettings.AdminObjectTemplatesShowedAsGrid.Value)
      {
        return Lists(viewGuid: null);
      }
      else
      {
        return SearchTree(selectedNodeId: id);
      }
    }


    [OverrideAuthorization]
    public ActionResult Create()
    {
      ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");

      NewObjectTemplateModel model = new NewObjectTemplateModel();
      model.ObjectType = new ObjectTypeModel();

      return PartialView("~/Views/Admin/ObjectTemplates/_New.cshtml", model);
    }

    [HttpPost]
    public ActionResult Create(NewObjectTemplateModel model)
    {
      // Validace na straně serveru
      if (!model.TemplateId.HasValue)
      {
        ModelState.AddModelError("TemplateId", Localization.FillInThisField);
      }
      if (!ModelState.IsValid)
      {
        ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");

        return PartialView("~/Views/Admin/ObjectTemplates/_New.cshtml", model);
      }

      // Pokud objekt nemá definovaného rodiče, je vytvořen pod speciálním objektem šablon
      int templatesId = API.AM.Object.GetSpecialObject(ObjectClass.Code.Templates).intNodeId;
      try
      {
        // Create returns the new node id, which SetTemplate then marks as a template. A zero id
        // skips the new-type steps below but is still returned as JSON.
        int newId = Mimerex.API.AM.Object.Create(
          PersonPrincipal.CurrentPersonId,
          model.TemplateId.Value,
          model.ParentId ?? templatesId);

        objectRepository.SetTemplate(newId);

        // pokud je vytvářen nový typ, uložím jeho typ a zadaný název
        if (model.CreateNewObjectType && newId != 0)
        {
          // The order matters here. Insert yields the new class id, UpdateNodeClass assigns that
          // class and the chosen icon to the new node, and UpdateDefaultTemplate then records the
          // node as the type's default template.
          int newClassId = objectTypeRepository.Insert(model.ObjectType.Name, model.ObjectType.Computer);
          objectTypeRepository.UpdateNodeClass(newId, model.ObjectType.IconId, newClassId);
          objectTypeRepository.UpdateDefaultTemplate(newClassId, newId, true);
        }

        return Json(newId);
      }
      catch (Exception e)
      {
        // Any exception from the creation steps is shown as a TemplateId error with its message,
        // and the form is sent back.
        ModelState.AddModelError("TemplateId", e.Message);
        ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");

        return PartialView("~/Views/Admin/ObjectTemplates/_New.cshtml", model);
      }
    }

    [HttpPost]
    public ActionResult Edit(EditObjectTemplateModel model)
    {
      if (model == null)
      {
        return new EmptyResult();
      }

      // validace
      if (model.TypeId == 0 && !model.CreateNewObjectType)
      {
        // TypeId 0 counts as no type chosen. It is accepted only when CreateNewObjectType asks for
        // a new type.
        ModelState.AddModelError("TypeId", Localization.FillInThisField);
      }
      if (!ModelState.IsValid)
      {
        ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");

        return PartialView("~/Views/Admin/ObjectTemplates/_Edit.cshtml", model);
      }

      // TemplateIds is the comma-joined list written by EditPost, so "12,15" yields 12 and then
      // 15. int.Parse throws on an empty or non-numeric entry.
      foreach (int singleId in model.TemplateIds.Split(',').Select(int.Parse))
      {
        int occurenceCount = objectTypeRepository.ObjectTypeOccurence(singleId);
        bool isDefaultTemplate = objectTypeRepository.IsDefaultTemplate(singleId);

        // A template is changed only when ObjectTypeOccurence is not 1 and it is not a default
        // template. Any other template is passed over without an error, and the action still
        // returns 0.
        if (occurenceCount != 1 && !isDefaultTemplate)
        {
          // pokud je vytvářen nový typ
          int objectTypeId = model.TypeId;
          if (model.CreateNewObjectType)
          {
            // This runs inside the loop, so a new type is inserted for every template that passes
            // the check above.
            objectTypeId = objectTypeRepository.Insert(model.ObjectType.Name, model.ObjectType.Computer);
          }

          // editace detailu typu
          if (!model.CreateNewObjectType && model.ObjectType.TypeId != 0)
          {
            // The icon, name and Computer flag are written to ObjectType.TypeId's record only when
            // it differs from model.TypeId. A null posted name keeps the stored one, and in
            // multiselect the Computer flag is left as stored.
            var objectTypeModel = objectTypeRepository.GetById(model.ObjectType.TypeId);
            if (model.TypeId != objectTypeModel.TypeId)
            {
              objectTypeModel.IconId = model.ObjectType.IconId;
              objectTypeModel.Name = model.ObjectType.Name ?? objectTypeModel.Name;
              if (!model.Multiselect)
              {
                objectTypeModel.Computer = model.ObjectType.Computer;
              }
              objectTypeRepository.Update(objectTypeModel);
            }
          }

          var tblNode = Mimerex.API.AM.Object.GetById(PersonPrincipal.CurrentPersonId, singleId);
          // This is the default template currently stored for model.TypeId. If it is this node and
          // DefaultTemplate is unchecked, the flag is cleared. Otherwise the flag is set only when
          // the node already has the target class and the box is checked.
          int? spravnyId = objectTypeRepository.GetTemplateNodeId(model.TypeId);
          
          if ((spravnyId.HasValue) && spravnyId == singleId && !model.DefaultTemplate)
          {
            objectTypeRepository.UpdateDefaultTemplate(model.TypeId, singleId, false);
          }
          else if (tblNode != null && tblNode.lintClassId == objectTypeId && model.DefaultTemplate)
          {
            objectTypeRepository.UpdateDefaultTemplate(model.TypeId, singleId, model.DefaultTemplate);
          }

          if (tblNode != null)
          {
            // pokud je node použit u svého typu, nebude měněn jeho typ
            if (tblNode.lintClassId != objectTypeId)
            {
              // nastavení iconId
              ObjectTypeModel type = objectTypeRepository.GetById(objectTypeId);
              // For an existing type its own icon id is used; for a new type
              // the icon chosen in the form is used.
              int? iconId = model.CreateNewObjectType ? model.ObjectType.IconId : type.IconId;

              if (model.CreateNewObjectType)
              {
                objectTypeRepository.UpdateDefaultTemplate(objectTypeId, singleId, true);
              }

              objectTypeRepository.UpdateNodeClass(singleId, iconId, type.TypeId);
            }
          }
        }
      }
      // Json(0) is returned whenever the loop finishes, even when every template was skipped.
      return Json(0);
    }

    public ActionResult ObjectTypeNameExists(string name)
    {
      var occurenceCount = objectTypeRepository.ClassNameExists(name);
      // Answers 1 when ClassNameExists reports the name as taken and 0 otherwise. AllowGet lets
      // the client call this by GET.
      return Json(occurenceCount ? 1 : 0, JsonRequestBehavior.AllowGet);
    }

    [OverrideAuthorization]
    public ActionResult Lists(string viewGuid = null)
    {
      CurrentUserSettings.AdminObjectTemplatesShowedAsGrid.Value = true;

      ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");
      // The table's commands for no chosen row: the Tree/Table chooser (a chosen row's are asked by the list).
      ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.ObjectsTableIndex,
        new Models.Commands.ObjectDetailPropertiesHelper { ObjectIds = new List<int> { 0 }, ClassIds = new List<int> { 0 }, IsTemplate = true });

      if (!string.IsNullOrEmpty(viewGuid))
      {
        // Reads the model that the POST Lists stored under this GUID. An entry that is absent or
        // not an ObjectsViewModel gives null and falls through to a fresh default model.
        var model = TempData[viewGuid] as ObjectsViewModel;
        if (model != null)
        {
          return View("~/Views/Admin/ObjectTemplates/Lists.cshtml", model);
        }
      }

      ObjectsViewModel defaultModel = new ObjectsViewModel();
      defaultModel.Grid = new ObjectTemplatesGrid();
      defaultModel.RecycleBinId = API.AM.Object.GetSpecialObject(ObjectClass.Code.RecycleBin).intNodeId;

      return View("~/Views/Admin/ObjectTemplates/Lists.cshtml", defaultModel);
    }

    [HttpPost]
    [OverrideAuthorization]
    public ActionResult Lists(string stateString = null, int selectedObjectId = 0)
    {
      var model = new ObjectsViewModel();
      // PrepareViewModelWithGridView applies the posted grid state and selected object. Its active
      // view's GUID becomes the TempData key, which the client sends back to the GET Lists to
      // render the page.
      model.PrepareViewModelWithGridView(selectedObjectId, stateString);
      var guid = model.Grid.ActiveView.ViewId.ToString();
      TempData[guid] = model;
      return Json(guid);
    }

    [OverrideAuthorization]
    [ValidateInput(false)]
    public ActionResult EditType(string type, bool create = false, bool multiselect = false)
    {
      ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");

      JavaScriptSerializer serializer = new JavaScriptSerializer();
      // type arrives as JSON text of an ObjectTypeModel, and request validation is switched off
      // for this action's input.
      var classSelected = serializer.Deserialize<ObjectTypeModel>(type);

      // For an existing type (TypeId not 0), the stored record replaces the posted one when it is
      // found. TypeId 0 or an unknown id keeps the posted data.
      if (classSelected.TypeId != 0)
      {
        var objectTypeModel = objectTypeRepository.GetById(classSelected.TypeId);
        if (objectTypeModel != null)
        {
          classSelected = objectTypeModel;
        }
      }

      ViewBag.Multiselect = multiselect;

      return PartialView("~/Views/Admin/ObjectTemplates/_EditObjectTypeDetail.cshtml", classSelected);
    }

    [HttpPost]
    [OverrideAuthorization]
    public ActionResult EditPost(IEnumerable<int> ids)
    {
      ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/objects");

      EditObjectTemplateModel model = new EditObjectTemplateModel();
      // With exactly one id, the form gets that template's type and default flag. With several
      // ids, only whether the type may be edited is worked out, and Multiselect is set.
      if (ids.Count() == 1)
      {
        int id = ids.First(); // pouze jedno id, jinak se nezobrazuje editace detailů typu
        int occurenceCount = objectTypeRepository.ObjectTypeOccurence(id);
        bool isDefaultTemplate = objectTypeRepository.IsDefaultTemplate(id);
        tblNode tblNode = Mimerex.API.AM.Object.GetById(PersonPrincipal.CurrentPersonId, id);
        if (tblNode is null)
        {
          // An id with no readable node ends the request with 400 Bad Request.
          throw new CustomHttpException(HttpStatusCode.BadRequest);
        }

        // úprava detailů typu (jméno, ikona) není umožněna, pokud je typ použit u více než jedné šablony, nebo je typ default
        if (occurenceCount == 1 | isDefaultTemplate)
        {
          // Type details become read-only when ObjectTypeOccurence returns 1 or the template is a
          // default one. Example: a count of 3 on a non-default template leaves them editable.
          model.CanEditObjectType = false;
        }
        else
        {
          model.CanEditObjectType = true;
        }

        model.DefaultTemplate = isDefaultTemplate;
        // A node without a class gets TypeId 0, which Edit treats as no type chosen unless a new
        // type is created.
        model.TypeId = tblNode.lintClassId ?? 0;
        model.ObjectType = new ObjectTypeModel();
        model.Multiselect = false;
      }
      else
      {
        // bude se updatovat více šablon => pokud je některá použita u více než jedné šablony nebo je default, nebude typ updatován
        foreach (int id in ids)
        {
          int occurenceCount = objectTypeRepository.ObjectTypeOccurence(id);
          bool isDefaultTemplate = objectTypeRepository.IsDefaultTemplate(id);

          // The first template with an occurrence of 1 or default status locks type editing for
          // the whole selection and stops the scan. If none does, CanEditObjectType keeps the
          // value the new model starts with.
          if (occurenceCount == 1 | isDefaultTemplate)
          {
            model.CanEditObjectType = false;
            break;
          }
        }

        model.Multiselect = true;
      }
      // The ids are joined as "12,15" for Edit to split again, and CreateNewObjectType always
      // starts unchecked.
      model.TemplateIds = string.Join(",", ids);
      model.CreateNewObjectType = false;

      return PartialView("~/Views/Admin/ObjectTemplates/_Edit.cshtml", model);
    }

    [HttpPost]
    public ActionResult Delete(IEnumerable<int> ids)
    {
      try
      {
        // All ids go to the API in one call with true as the second argument. Success maps to 0
        // and any exception maps to 1, so the client gets no error detail.
        Mimerex.API.AM.Object.Delete(ids, true);
        return Json(0);
      }
      catch (Exception)
      {
        return Json(1);
      }
    }

    #endregion

		#region object tree actions

		[HttpPost]
    public ActionResult EditTypeDetail(ObjectTypeModel model)
		{
      // kontroly na serveru, aby nebylo možné uložit typ s prázdnými hodnotami
      var defaultType = model.TypeId < 5000 && model.TypeId != 0; // default typ má typId menší než 5000 (a není 0)

      // A name is required except for default types, whose stored name is kept anyway. An icon is
      // required for every type.
      if (string.IsNullOrEmpty(model.Name) && !defaultType)
      {
        ModelState.AddModelError("Name", Localization.FillInThisField);
      }
      if (model.IconId == 0 || model.IconId == null)
      {
        ModelState.AddModelError("IconId", Localization.FillInThisField);
      }

      if (!ModelState.IsValid)
      {
        return PartialView("~/Views/Admin/ObjectTemplates/_EditObjectTypeDetail.cshtml", model);
      }

      // když typ již existuje a má být editován
      if (model.TypeId != 0)
      {
        // Example: TypeId 12 is a default type, so only the posted icon is saved, while TypeId
        // 5001 saves the whole posted model.
        if (defaultType)
        {
          // tyto hodnoty se neukládají => nahrazeny hodnotami z DB
          var originalType = objectTypeRepository.GetById(model.TypeId);
          objectTypeRepository.Update(new ObjectTypeModel()
          {
            TypeId = model.TypeId,
            IconId = model.IconId,
            Computer = originalType.Computer,
            Name = originalType.Name
          });
        }
        else
        {
          objectTypeRepository.Update(model);
        }
      }

      // TypeId 0 passes validation but nothing is written, and the result is still Json(0).
      return Json(0);
    }

    [OverrideAuthorization]
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
    [ValidateInput(false)]
    public ActionResult SearchTree(string searchedText = null, bool searchInNames = false, bool searchInProperties = false, int? selectedNodeId = null, bool modal = false)
    {
      // Records the tree as the preferred view for Index. The search is then handed to the Objects
      // controller's SearchTree with the Templates tree purpose, and every parameter is passed
      // through unchanged.
      CurrentUserSettings.AdminObjectTemplatesShowedAsGrid.Value = false;

      return RedirectToAction("SearchTree", "Objects", new
      {
        searchedText = searchedText,
        searchInNames = searchInNames,
        searchInProperties = searchInProperties,
        selectedNodeId = selectedNodeId,
        modal = modal,
        strategy = Models.Objects.ObjectTreePurpose.Templates
      });
    }

    [OverrideAuthorization]
    public async Task<JsonResult> SuggestObjectClasses(Models.SuggestQueryModel model, int? typeId, CancellationToken cancellationToken)
    {
      // Create a cancellation token that cancels when the user closes the connection
      var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

      // model.Type chooses the mode. "suggestion" searches by the Query text, "value" resolves
      // already chosen ids back to display entries, and anything else is answered with 400.
      if (model.Type == "suggestion") 
      {
        var suggests = new List<SuggestNodeModel>();

        // Only the first 100 repository results become suggestions. Each one gets an icon URL
        // carrying CacheParams.ObjectIcons.Value as v.
        foreach (var suggest in (await objectRepository.SuggestObjectClasses(model.Query, typeId, cancellationSource.Token)).Take(100))
        {
          suggests.Add(new SuggestNodeModel
          {
            Id = suggest.Id,
            Name = suggest.Name,
            IconUrl = Url.DefaultAction("Icon", "Object", new
            {
              id = suggest.IconId,
              v = CacheParams.ObjectIcons.Value
            }),
            Path = suggest.Path
          });
        }

        return Json(suggests);
      }
      else if (model.Type == "value") 
      {
        List<SuggestNodeModel> suggests = new List<SuggestNodeModel>();
        if (!string.IsNullOrEmpty(model.Query))
        {
          // Query is split on the first character of Delimiter. For example, with "," the text
          // "7,x,0,9" looks up 7 and 9, skipping entries that are not positive integers. Ids for
          // which the repository returns null are left out.
          var queryList = model.Query.Split(new[] { model.Delimiter[0] });
          foreach (var id in queryList)
          {
            int objectId;
            if (int.TryParse(id, out objectId) && objectId > 0)
            {
              dynamic displayValue = await objectRepository.SuggestSpecificObjectClassValue(objectId, cancellationSource.Token);
              if (displayValue != null)
              {
                suggests.Add(new SuggestNodeModel
                {
                  Id = displayValue.Id,
                  Name = displayValue.Name,
                  Info = displayValue.Info,
                  Path = displayValue.Path,
                  IconUrl = Url.DefaultAction("Icon", "Object", new
                  {
                    id = displayValue.IconId,
                    v = CacheParams.ObjectIcons.Value
                  }),
                  NameWithPath = displayValue.Name
                });
              }
            }
          }
        }
        return Json(suggests);
      }
      else 
      {
        throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
      }
		}

    #endregion
  }
}
