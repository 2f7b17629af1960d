/*
 * Static factories that assemble toolbar command groups for asset, inheritance, webhook,
 * advanced-setting, software and software-license screens. Many take a helper object that
 * describes the current selection and permissions, and add each command only when a flag or a
 * selection count allows it. Commands either route to a controller action with route values or
 * carry an onclick call into a client-side script object such as gridHelper or tabDetailHelper.
 * When a helper's Short flag is set and there are commands, several groups fold them into one
 * rollable command. ProductSelectedGroup also appends the commands built by SoftwareLicensesGroup.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Microsoft.VisualStudio.Services.Common;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public partial class CommandGroup : Command
    {
        /// <summary>
        /// Returns one command that routes to the Objects controller's Index action, passing the
        /// given objectId unchanged as the id route value.
        /// </summary>
        public static CommandGroup MyAssetDisplayGroup(object objectId)
        {
            var id = GetIntFromObject(objectId);

            var group = new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.DisplayInTree, "Index", "Objects", new{
                        id = objectId
                    }, new CommandIcon(null, "Devices4"))
                }
            };

            return group;
        }

        /// <summary>
        /// Returns one command with no route that calls the page's disableInheritance() on click.
        /// </summary>
        public static CommandGroup SectionInheritance(object objectId)
        {
            var id = GetIntFromObject(objectId);

            var group = new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.StopInheriting, "", "", null, "", "onclick=disableInheritance()", new CommandIcon(null, "PlugDisconnected"))
                }
            };

            return group;
        }

        /// <summary>
        /// Remove is always offered, and the turn-on and forbid commands depend on the selected
        /// webhook; a direct cast means any argument that is not a WebhooksHelper throws.
        /// </summary>
        public static CommandGroup DeleteAndAllowOrForbidWebhookGroup(object helperClass)
        {
            var helper = (WebhooksHelper)helperClass;
            var group = new CommandGroup(true);
            var commands = new List<Command>();

            commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=gridHelper.deleteWebhooks();", new CommandIcon(null, "Delete")));

            var isEnabledWebhook = false;
            if (helper.WebhookId < 0 || !helper.Enabled)
            {
                isEnabledWebhook = true;
            }

            // Truth table: a negative WebhookId gives both TurnOn and Forbid; WebhookId 4 and
            // enabled gives only Forbid; WebhookId 4 and disabled gives only TurnOn.
            var isDisableWebhook = !isEnabledWebhook || helper.WebhookId < 0;

            if (isEnabledWebhook)
            {
                commands.Add(new Command(Localization.TurnOn, "", "", null, "", "onclick=gridHelper.enableWebhooks(true);", new CommandIcon(null, "Completed")));
            }

            if (isDisableWebhook)
            {
                commands.Add(new Command(Localization.Forbid, "", "", null, "", "onclick=gridHelper.enableWebhooks(false);", new CommandIcon(null, "StatusCircleBlock")));
            }

            group.Commands = commands.ToList();

            return group;
        }

        public static CommandGroup NewAdvancedSettingGroup()
        {
            var group = new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Localization.NewSetting, "", "", null, "", "onclick=gridHelper.new();", new CommandIcon(null, "CirclePlus"))
                }
            };

            return group;
        }

        /// <summary>
        /// Edit is offered only when exactly one setting is selected, while Remove is always added,
        /// even when nothing is selected.
        /// </summary>
        public static CommandGroup ManageAdvancedSettingsGroup(object helperClass)
        {
            var helper = (AdvancedSettingsHelper)helperClass;
            var group = new CommandGroup(true);

            if (helper.SelectedCount == 1)
                group.Commands.Add(new Command(Localization.Edit, "", "", null, "", "onclick=gridHelper.edit();", new CommandIcon(null, "Edit")));

            group.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=gridHelper.delete();", new CommandIcon(null, "Delete")));

            return group;
        }

        public static CommandGroup FilterLicensesGroup(object helperClass)
        {
            var serializer = new JavaScriptSerializer();
            // The helper may arrive as a SoftwareLicensesHelper instance or as an object whose
            // ToString() is JSON for one, which JavaScriptSerializer turns back into a helper.
            var helper = helperClass is SoftwareLicensesHelper ? (SoftwareLicensesHelper)helperClass : serializer.Deserialize<SoftwareLicensesHelper>(helperClass.ToString());
            var filterModel = new SoftwareLicensesFilterModel(helper.ObjectId, helper.ProductId);
            // The filter is a custom-option command holding the _Filter view path and a model
            // built from the helper's object and product ids; the plain false binds to the
            // constructor that sets Clickable to false.
            var group = new CommandWithCustomOption(Localization.Filter, new CommandIcon(null, "Filter"), "", "", null, "~/Views/AM/SoftwareLicenses/_Filter.cshtml", filterModel, false);

            return group;
        }

        /// <summary>
        /// Nothing is added without CanModify. Edit needs exactly one selected row or a nonzero
        /// SoftwareLicenseId, and Remove needs any selection or that id. Example: SelectedCount 3
        /// with SoftwareLicenseId 0 yields Remove only.
        /// </summary>
        public static CommandGroup SoftwareLicenseSelectedGroup(object helperClass)
        {
            var helper = (SoftwareLicensesHelper)helperClass;
            var group = new CommandGroup(true);

            var commands = new List<Command>();

            if (helper.CanModify)
            {
                if (helper.SelectedCount > 0 || helper.SoftwareLicenseId != 0)
                {
                    if (helper.SelectedCount == 1 || helper.SoftwareLicenseId != 0)
                    {
                        commands.Add(new Command(Localization.Edit, "Edit", "SoftwareLicense", new
                        {
                            id = helper.SoftwareLicenseId
                        }, new CommandIcon(null, "Edit"), !helper.IsNewPage, !helper.IsNewPage));

                    }
                    commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=softwareLicensesHelper.deleteSoftwareLicense();", new CommandIcon(null, "Delete")));
                }
            }

            // In short mode a non-empty list is folded into a single License rollable command.
            // Otherwise, and also when the list is empty, the commands stay flat with
            // VisibleCommandsCount set to 1.
            if (helper.Short && commands.Any())
            {
                group.Commands.Add(new RollableCommand(Localization.License, new CommandIcon(null, "SSLCertificate"), commands));
            }
            else
            {
                group.Commands = commands;
                group.VisibleCommandsCount = 1;
            }

            return group;
        }

        public static CommandGroup SoftwareLicenseAddDocumentGroup()
        {
            var group = new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Localization.AddDocument, "", "", null, "", "onclick=tabDetailHelper.addDocument();",  new CommandIcon(null, "Link"))
                }
            };

            return group;
        }

        public static CommandGroup SoftwareLicenseRemoveDocumentGroup()
        {
            var group = new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Localization.RemoveDocument, "", "", null, "", "onclick=tabDetailHelper.removeDocument();",  new CommandIcon(null, "Delete"))
                }
            };

            return group;
        }

        public static CommandGroup SoftwareLicenseAddProductGroup()
        {
            var group = new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Localization.Add, "", "", null, "", "onclick=tabDetailHelper.addProduct();",  new CommandIcon(null, "CirclePlus"))
                }
            };

            return group;
        }

        /// <summary>
        /// Edit product needs exactly one selected row, whereas Remove product depends only on
        /// CanDelete, not on the selection count.
        /// </summary>
        public static CommandGroup SoftwareLicenseAddProductSelectedGroup(object helperClass)
        {
            var helper = (SoftwareLicensesHelper)helperClass;
            var group = new CommandGroup(true);

            if (helper.SelectedCount == 1)
                group.Commands.Add(new Command(Localization.EditProduct, "", "", null, "", "onclick=tabDetailHelper.editProduct();",  new CommandIcon(null, "Edit")));

            if (helper.CanDelete)
                group.Commands.Add(new Command(Localization.RemoveProduct, "", "", null, "", "onclick=tabDetailHelper.removeProduct();",  new CommandIcon(null, "Delete")));

            return group;
        }

        /// <summary>
        /// The helper argument is not read, so the New relation command is always the only one.
        /// </summary>
        public static CommandGroup SoftwareLicenseNewRelationGroup(object helperClass)
        {
            var group = new CommandGroup(true)
            {
                Commands =
                {
                    new Command(Localization.NewRelation, "", "", null, "", "onclick=tabDetailHelper.newRelation();",  new CommandIcon(null, "AddLink"))
                }
            };

            return group;
        }

        /// <summary>
        /// Edit needs exactly one selected relation; Delete needs at least one. With two selected,
        /// only Delete appears.
        /// </summary>
        public static CommandGroup SoftwareLicenseRelatedLicensesSelectedGroup(object helperClass)
        {
            var helper = (SoftwareLicensesHelper)helperClass;
            var group = new CommandGroup(true);

            if (helper.SelectedCount == 1)
                group.Commands.Add(new Command(Localization.EditLicenseRelation, "", "", null, "", "onclick=tabDetailHelper.editRelation();",  new CommandIcon(null, "Edit")));

            if(helper.SelectedCount > 0)
                group.Commands.Add(new Command(Localization.DeleteRelation, "", "", null, "", "onclick=tabDetailHelper.removeRelation();",  new CommandIcon(null, "Delete")));

            return group;
        }

        /// <summary>
        /// License commands come first and each is gated by its own helper flag.
        /// </summary>
        public static CommandGroup ObjectDetailSoftwareGroup(object helperClass)
        {
            var helper = (ObjectDetailSoftwareHelper)helperClass;
            var group = new CommandGroup(true);

            if (helper.AssignLicense)
                group.Commands.Add(new Command(Localization.AssignLicense, "", "", null, "", "onclick=tabDetailHelper.assignLicense();",  new CommandIcon(null, "CheckMark")));

            if (helper.MoveLicense)
                group.Commands.Add(new Command(Localization.MoveLicense, "", "", null, "", "onclick=tabDetailHelper.moveLicense();",  new CommandIcon(null, "Move")));

            if (helper.UnassignLicense)
                group.Commands.Add(new Command(Localization.UnassignLicense, "", "", null, "", "onclick=tabDetailHelper.unassignLicense();",  new CommandIcon(null, "Cancel")));

            // VisibleCommandsCount is taken before the installation commands are appended, so it
            // counts only the zero to three license commands. Example: AssignLicense and
            // UnassignLicense set gives 2, followed by Add installation and, if allowed, Remove
            // installation.
            group.VisibleCommandsCount = group.Commands.Count;

            group.Commands.Add(new Command(Localization.AddInstallation, "", "", null, "", "onclick=tabDetailHelper.addInstallation();", new CommandIcon(null, "Installation")));

            if (helper.RemoveInstallation)
                group.Commands.Add(new Command(Localization.RemoveInstallation, "", "", null, "", "onclick=tabDetailHelper.removeInstallation();",  new CommandIcon(null, "Delete")));

            return group;
        }

        /// <summary>
        /// Each of the two commands appears only when the matching helper flag is set, so the group
        /// may be empty.
        /// </summary>
        public static CommandGroup ProductDetailObjectsGroup(object helperClass)
        {
            var helper = (ProductDetailObjectsHelper)helperClass;
            var group = new CommandGroup(true);

            if (helper.AssignLicense)
                group.Commands.Add(new Command(Localization.AssignLicense, "", "", null, "", "onclick=tabDetailHelper.assignLicense();",  new CommandIcon(null, "CheckMark")));

            if (helper.UnassignLicense)
                group.Commands.Add(new Command(Localization.UnassignLicense, "", "", null, "", "onclick=tabDetailHelper.unassignLicense();",  new CommandIcon(null, "Cancel")));

            return group;
        }

        /// <summary>
        /// Add component is always present, and Remove component is added only when the helper
        /// reports a selection.
        /// </summary>
        public static CommandGroup ProductDetailComponentsGroup(object helperClass)
        {
            var helper = (ProductDetailComponentsHelper)helperClass;
            var group = new CommandGroup(true);

            group.Commands.Add(new Command(Localization.AddComponent, "", "", null, "", "onclick=tabDetailHelper.addComponent();",  new CommandIcon(null, "CirclePlus")));

            if (helper.AnySelection)
                group.Commands.Add(new Command(Localization.RemoveComponent, "", "", null, "", "onclick=tabDetailHelper.removeComponent();",  new CommandIcon(null, "Delete")));

            return group;
        }

        public static CommandGroup SoftwareLicenseCreateGroup(object productId)
        {
            // Anything that is not a boxed int, including null, becomes a null int?, so the route
            // is then built with productId = null.
            var newproductId = productId as int?;

            var group = new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.NewLicense, "Edit", "SoftwareLicense", new
                    {
                        productId = newproductId
                    }, new CommandIcon(null, "CirclePlus"), true, true)
                }
            };

            return group;
        }

        public static CommandGroup SoftwareLicenseAssignLicenseGroup()
        {
            var group = new CommandGroup
            {
                Commands =
                {
                    new Command(Localization.AssignLicense, "", "", null, "", "onclick=tabDetailHelper.newAssignment();",  new CommandIcon(null, "Assign"))
                }
            };

            return group;
        }

        /// <summary>
        /// The helper argument is not read, so Edit and Remove are always both returned.
        /// </summary>
        public static CommandGroup SoftwareLicenseAssignmentSelectedGroup(object helperClass)
        {
            var group = new CommandGroup(true);

            group.Commands.Add(new Command(Localization.Edit, "", "", null, "", "onclick=tabDetailHelper.editAssignment();",  new CommandIcon(null, "Edit")));
            group.Commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=tabDetailHelper.deleteAssignment();",  new CommandIcon(null, "Delete")));

            return group;
        }

        public static CommandGroup SoftwareLicensesGroup(object helperClass, object rollableCommand)
        {
            // Only a boxed true makes the group rollable; null or any non-bool value gives false.
            bool isRollable = (rollableCommand as bool?).GetValueOrDefault();
            var serializer = new JavaScriptSerializer();
            var helper = helperClass is SoftwareHelper ? (SoftwareHelper)helperClass : serializer.Deserialize<SoftwareHelper>(helperClass.ToString());

            // In rollable mode the selected product id is cleared before the commands are built,
            // so neither command carries a product-specific productId.
            if (isRollable)
                helper.SelectedId = null;

            // Only a positive id counts as selected. Example: SelectedId 7 gives route values {
            // productId = 7 }, while 0 or null gives no route values for the Licenses command.
            var isSelectedProduct = helper.SelectedId != null && helper.SelectedId > 0 ? true :  false;

            var licensesCommand = new Command(Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.Licenses, "Index", "SoftwareLicenses", isSelectedProduct ? new { productId = helper.SelectedId.Value } : null, new CommandIcon(null, "SSLCertificate "), true); ;

            // New license always receives a productId route value, which may be null or zero here.
            var newLicenseCommand = new Command(Localization.NewLicense, "Edit", "SoftwareLicense", new {
                productId = helper.SelectedId
            }, new CommandIcon(null, "CirclePlus"), true, true);

            var buttonGroup = new CommandGroup();

            // Rollable mode puts both commands under one RollableAndClickableCommand whose own
            // click runs the Licenses command; otherwise both are added as separate commands.
            if (isRollable)
            {
                var rollableButtons = new List<Command>();
                rollableButtons.Add(licensesCommand);
                rollableButtons.Add(newLicenseCommand);

                buttonGroup.Commands.Add(new RollableAndClickableCommand(Localization.Licenses, new CommandIcon(null, "SSLCertificate"), rollableButtons, licensesCommand, Localization.Licenses));
            }
            else
            {
                buttonGroup.Commands.Add(licensesCommand);
                buttonGroup.Commands.Add(newLicenseCommand);
            }
            return buttonGroup;
        }

        public static CommandGroup FilterSoftwareGroup(object helperClass)
        {
            var serializer = new JavaScriptSerializer();
            // As in FilterLicensesGroup, the helper is used directly or deserialized from the JSON
            // returned by ToString(), and the filter model takes its cost center and organization
            // id.
            var helper = helperClass is SoftwareHelper ? (SoftwareHelper)helperClass : serializer.Deserialize<SoftwareHelper>(helperClass.ToString());
            var filterModel = new SoftwareFilterViewModel(helper.CostCenter, helper.OrganizationId);
            var group = new CommandWithCustomOption(Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.Filter, new CommandIcon(null, "Filter"), "", "", null, "~/Views/AM/Software/_Filter.cshtml", filterModel, false);

            return group;
        }

        /// <summary>
        /// visibilityCommandsCount counts Edit, Replace and State but never Remove. Example:
        /// CanModify, SelectedId 5, ShowDelete and SelectedCount 1 yield Edit, Replace, State and
        /// Remove with a visible count of 3.
        /// </summary>
        public static CommandGroup ProductSelectedGroup(object helperClass)
        {
            var serializer = new JavaScriptSerializer();
            var helper = helperClass is SoftwareHelper ? (SoftwareHelper)helperClass : serializer.Deserialize<SoftwareHelper>(helperClass.ToString());
            var group = new CommandGroup(true);

            var commands = new List<Command>();
            var visibilityCommandsCount = 0;
            if (helper.CanModify)
            {
                // Edit and Replace need a specific product id that is neither null nor zero; State
                // depends only on how many rows are selected.
                if (helper.SelectedId != null && helper.SelectedId != 0)
                {
                    commands.Add(new Command(Localization.Edit, "Edit", "Product", new
                    {
                        id = helper.SelectedId
                    }, new CommandIcon(null, "Edit"), !helper.IsNewPage, !helper.IsNewPage));
                    visibilityCommandsCount++;

                    if (helper.ShowDelete)
                    {
                        commands.Add(new Command(Localization.ReplaceWithCertifiedProduct, "", "", null, "", "onclick=softwareHelper.replaceProduct();",  new CommandIcon(null, "TriggerApproval")));
                        visibilityCommandsCount++;
                    }
                }

                if (helper.SelectedCount > 0)
                {
                    commands.Add(new Command(Localization.State, "", "", null, "", "onclick=softwareHelper.statusProduct();",  new CommandIcon(null, "SyncStatus")));
                    visibilityCommandsCount++;
                }

                if (helper.ShowDelete)
                    commands.Add(new Command(Localization.Remove, "", "", null, "", "onclick=softwareHelper.deleteProduct();",  new CommandIcon(null, "Delete")));
            }

            // The visible count is applied only in the flat branch; in short mode all commands sit
            // inside one Product rollable command.
            if (helper.Short && commands.Any())
            {
                group.Commands.Add(new RollableCommand(Localization.Product, new CommandIcon(null, "SSLCertificate"), commands));
            }
            else
            {
                group.Commands = commands;
                group.VisibleCommandsCount = visibilityCommandsCount;
            }

            // Unless hidden, the Licenses and New license commands are appended after the product
            // commands in both branches. The original helperClass is passed in, so it is
            // deserialized again when it is not a SoftwareHelper, and the false flag keeps
            // SelectedId as it is.
            if (!helper.HideProductLicenseCommands)
                group.Commands.AddRange(SoftwareLicensesGroup(helperClass, false).Commands);

            return group;
        }
    }
}
