/*
 * Updates one portal user's account and profile from action parameters and the context's data
 * store. Execute resolves portal settings, picks the user in GetUser, applies display name, email
 * and password, then rewrites each configured profile property before saving the profile and then
 * the user. Each profile value is handled by data type. Images are copied into the user's folder
 * and stored by file id. Country, region and US state values are stored as list entry ids when a
 * match is found. Any other value is stored as given. AdditionalPropertySettings turns each
 * configured row into a property name and a resolved value.
 */
using SelteRo.Common2;
using SelteRo.Common2.EntryPoint;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using System.Collections.Generic;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Common.Lists;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Profile;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Services.FileSystem;
using System;
using System.Linq;
using System.Globalization;
using DotNetNuke.Security.Membership;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;
using System.IO;

namespace SelteRo.Common.Actions.User
{
    public class UpdateUserProfile : InjectableFeatureLock, IActionImpl
    {
        /// <summary>
        /// IsAddressType compares these ignoring case, but the switches in UpdateAddressFields and
        /// UpdateAddress match exact spellings, so a value such as "country" leaves the property
        /// unchanged in the first and stores the raw text in the second.
        /// </summary>
        private readonly List<string> addressTypes = new List<string> { "Country", "Region", "USState" };

        public override Feature GetFeature(object actionInfo)
        {
            return FeatureFlags.Users;
        }

        [IoCService]
        protected IDnnListService ListService { get; set; }
        [IoCService]
        protected IUserService UserService { get; set; }
        [IoCService]
        protected IFileService FileService { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string UserIdentifier { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string UpdatePasswordField { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string UpdateDisplayNameField { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string UpdateEmailField { get; set; }

        [ActionParameter]
        public ListOfItems AdditionalProperties { get; set; }

        [ActionParameter]
        public IActionInfoBase ActionInfo { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }

        /// <summary>
        /// Changes are made on the user object and saved only at the end, so an exception from any
        /// step skips both saves; a password change or an image copy made earlier has already
        /// happened by then.
        /// </summary>
        public IActionResult Execute(ActionContext context)
        {
            // Context settings come first, then the portal controller's current settings; having
            // neither is an error.
            var portalSettings = context.PortalSettings ?? ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentSettings();
            if (portalSettings == null)
                throw new Exception("Invalid portal");

            var user = GetUser(context, portalSettings.PortalId);
            if (user == null)
                throw new InternalException("Could not find an user with the provided identifier: '" + UserIdentifier + "', and no user is logged in.", "Something went wrong. Please contact the site administrator if the problem persists.");

            UpdateProperties(context, user);
            UpdateAdditionalProperties(context, user);

            ProfileController.UpdateUserProfile(user, user.Profile.ProfileProperties);

            UserController.UpdateUser(user.PortalID, user);
            // Editing the portal's administrator also clears that portal's cache, with the cascade
            // flag set.
            if (user.UserID == portalSettings.AdministratorId)
                DataCache.ClearPortalCache(portalSettings.PortalId, true);

            return null;
        }

        /// <summary>
        /// Returns the user found on the portal by UserIdentifier when one is given and found,
        /// otherwise the logged-in user with an id above zero, otherwise null, which Execute turns
        /// into an InternalException; an identifier that matches nobody falls back to the logged-in
        /// user.
        /// </summary>
        private UserInfo GetUser(ActionContext context, int portalId)
        {
            UserInfo user = null;

            if (!UserIdentifier.IsNullOrWhitespace())
            {
                user = UserService.FindOnPortal(UserIdentifier, portalId);
            }

            if (user == null)
            {
                if (context.User == null || context.User.UserID <= 0)
                    return null;

                user = context.User;
            }

            // A super user loaded under a portal id is reloaded with portal id -1, and a failed
            // reload throws.
            if (user.IsSuperUser && user.PortalID != -1)
            {
                user = ServiceLocator<IUserController, UserController>.Instance.GetUserById(-1, user.UserID);
                if (user == null)
                    throw new Exception("Invalid super user");
            }

            return user;
        }

        /// <summary>
        /// Display name and email parameters may name a data store key or be literal text: with
        /// UpdateEmailField "Email" and a data store entry "Email", the stored value is used;
        /// otherwise the text itself is written. Empty parameters leave the value unchanged.
        /// </summary>
        private void UpdateProperties(ActionContext context, UserInfo user)
        {
            var displayName = UpdateDisplayNameField.ToString();
            if (!string.IsNullOrEmpty(displayName))
                user.DisplayName = context.DataStore.ContainsKey(displayName) ? context.DataStore[displayName].ToString() : displayName;

            var email = UpdateEmailField.ToString();
            if (!string.IsNullOrEmpty(email))
                user.Email = context.DataStore.ContainsKey(email) ? context.DataStore[email].ToString() : email;

            // new password is given -> validate and update password
            if (!UpdatePasswordField.ToString().IsNullOrWhitespace())
            {
                string newPassword = UpdatePasswordField.ToString();
                if (newPassword != null && !UserController.ValidatePassword(newPassword))
                    throw new Exception("Invalid Password");

                // The value returned by ResetPassword is passed to ChangePassword along with the
                // new password, so no current password is needed; this runs immediately, not at
                // the save in Execute.
                var token = UserController.ResetPassword(user, "");
                UserController.ChangePassword(user, token, newPassword);
            }
        }

        /// <summary>
        /// Rows whose property has no definition, or which the user's profile lacks, are skipped
        /// without error.
        /// </summary>
        private void UpdateAdditionalProperties(ActionContext context, UserInfo user)
        {
            // Reads the declared Type of the PropertyValue column from this action's definition of
            // the AdditionalProperties parameter; a missing parameter, Columns list or column ends
            // in an exception.
            var propertyValueType = (((Dictionary<string, object>)ActionInfo.Definition.Parameters.FirstOrDefault(p => p.Id == nameof(AdditionalProperties))
                .Settings)["Columns"] as List<object>)
                .Cast<SettingsDictionary>()
                .FirstOrDefault(p => p.GetValue("Id", string.Empty) == "PropertyValue")
                .GetValue("Type", string.Empty);

            foreach (var itemDict in AdditionalProperties.Cast<Dictionary<string, object>>())
            {
                var item = new AdditionalPropertySettings(context, new SettingsDictionary(itemDict), propertyValueType);

                // A definition whose id is Null.NullInteger is skipped like a missing one.
                var propDef = GetDefinition(user.PortalID, item.ProfilePropertyName);
                if (propDef != null && propDef.PropertyDefinitionId != Null.NullInteger)
                {
                    var userProp = user.Profile.GetProperty(propDef.PropertyName);
                    if (userProp != null)
                    {
                        // The definition's DataType is resolved to a list entry whose Value, such
                        // as "Image" or "Country", picks the branch below; an unresolved type
                        // throws.
                        var dataType = ListService.GetListEntryInfo(propDef.DataType) ?? throw new Exception("Could not find data type " + propDef.DataType);
                        // Changes go to a clone, which then replaces the original in the profile's
                        // collection that Execute saves.
                        var updatedPropDef = userProp.Clone();

                        if (dataType.Value == "Image")
                        {
                            UpdateImageField(context, user, updatedPropDef, item);
                        }
                        else if (IsAddressType(dataType))
                        {
                            // Field rows read entry ids from data store keys built on the field
                            // name; expression rows look the resolved text up in the lists.
                            if (item.IsField)
                            {
                                UpdateAddressFields(context, item, updatedPropDef, dataType);
                            }
                            else
                            {
                                UpdateAddress(item, updatedPropDef, dataType);
                            }
                        }
                        else // default
                        {
                            updatedPropDef.PropertyValue = item.PropertyValue;
                        }

                        user.Profile.ProfileProperties.Remove(userProp);
                        user.Profile.ProfileProperties.Add(updatedPropDef);
                    }
                }
            }
        }

        /// <summary>
        /// Tries the exact name, then the name with all spaces removed, so "First Name" also finds
        /// "FirstName"; null when neither exists.
        /// </summary>
        private ProfilePropertyDefinition GetDefinition(int portalId, string key)
        {
            // first check normal name
            ProfilePropertyDefinition userPropDef = ProfileController.GetPropertyDefinitionByName(portalId, key);
            if (userPropDef != null)
                return userPropDef;

            // check stripped name
            userPropDef = ProfileController.GetPropertyDefinitionByName(portalId, key.Replace(" ", ""));
            return userPropDef;
        }

        /// <summary>
        /// Takes the path from the resolved expression or from the named field. An empty path
        /// leaves the property unchanged, while a path the file service cannot find throws. A found
        /// file is copied into the user's folder, and the copy's file id is stored.
        /// </summary>
        private void UpdateImageField(ActionContext context, UserInfo user, ProfilePropertyDefinition userProp, AdditionalPropertySettings item)
        {
            string imagePath;
            if (item.IsExpression)
            {
                imagePath = item.PropertyValue;
            } 
            else
            {
                imagePath = GetFilePathFromField(context, item.ValueFieldName);
            }

            if (string.IsNullOrEmpty(imagePath))
                return;

            // Looked up with context.PortalSettings, not the fallback settings Execute may have
            // used.
            var file = FileService.GetFile2(imagePath, context.PortalSettings);
            if (file == null)
                throw new InternalException("The selected profile photo was not found", "The selected profile photo was not found in DNN FileManager. Please check if FileManager is synchronized");


            // Copy the file into the user's folder
            file = SaveFile(user, file);

            userProp.PropertyValue = file == null ? "-1" : file.FileId.ToString();

            // invalidate cache
            DeleteThumbnail(file.PhysicalPath, "l");
            DeleteThumbnail(file.PhysicalPath, "s");
            DeleteThumbnail(file.PhysicalPath, "xs");
        }

        private bool IsAddressType(ListEntryInfo dataType)
        {
            return addressTypes.Contains(dataType.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "&lt;field&gt;:CountryName", "&lt;field&gt;:RegionName" or "&lt;field&gt;:StateName"
        /// entry must exist and be non-null, or the property keeps its value; otherwise the
        /// matching EntryId value is stored, e.g. field "Addr" stores
        /// context["Addr:CountryEntryId"].
        /// </summary>
        private void UpdateAddressFields(ActionContext context, AdditionalPropertySettings item, ProfilePropertyDefinition userProp, ListEntryInfo dataType)
        {
            switch (dataType.Value)
            {
                case "Country":
                    {
                        if (context.DataStore.ContainsKey(item.ValueFieldName + ":CountryName"))
                        {
                            if (context.DataStore[item.ValueFieldName + ":CountryName"] == null)
                                return;

                            userProp.PropertyValue = context[item.ValueFieldName + ":CountryEntryId"].ToString();
                        }
                        break;
                    }
                case "Region":
                    {
                        if (context.DataStore.ContainsKey(item.ValueFieldName + ":RegionName"))
                        {
                            if (context.DataStore[item.ValueFieldName + ":RegionName"] == null)
                                return;

                            userProp.PropertyValue = context[item.ValueFieldName + ":RegionEntryId"].ToString();
                        }
                        break;
                    }
                case "USState":
                    {
                        if (context.DataStore.ContainsKey(item.ValueFieldName + ":StateName"))
                        {
                            if (context.DataStore[item.ValueFieldName + ":StateName"] == null)
                                return;

                            userProp.PropertyValue = context[item.ValueFieldName + ":StateEntryId"].ToString();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Matches the text against list entries by Text, then by Value, and stores the match's
        /// EntryID; with no match the text itself is stored.
        /// </summary>
        private void UpdateAddress(AdditionalPropertySettings item, ProfilePropertyDefinition userProp, ListEntryInfo dataType)
        {
            switch (dataType.Value)
            {
                case "Country":
                    {
                        var countries = ListService.GetListEntryInfoItems("Country");
                        var country = countries.FirstOrDefault(cty => string.Equals(cty.Text, item.PropertyValue, StringComparison.OrdinalIgnoreCase));
                        if (country == null)
                            country = countries.FirstOrDefault(cty => string.Equals(cty.Value, item.PropertyValue, StringComparison.OrdinalIgnoreCase));

                        userProp.PropertyValue = country?.EntryID.ToString() ?? item.PropertyValue;
                        break;
                    }
                case "Region":
                    {
                        var regions = ListService.GetListEntryInfoItems("Region");

                        // Region and state matching ignores case and non-spacing marks, so
                        // "Quebec" matches "Québec"; country matching ignores case only.
                        var region = regions.FirstOrDefault(entry => string.Compare(entry.Text, item.PropertyValue, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0);
                        if (region == null)
                            region = regions.FirstOrDefault(entry => string.Compare(entry.Value, item.PropertyValue, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0);

                        userProp.PropertyValue = region?.EntryID.ToString() ?? item.PropertyValue;
                        break;
                    }
                case "USState":
                    {
                        // US states are the "Region" entries whose parent key is "Country.US".
                        var states = ListService.GetListEntryInfoCollection("Region", "Country.US");
                        var state = states.Cast<ListEntryInfo>().FirstOrDefault(entry => string.Compare(entry.Text, item.PropertyValue, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0);
                        if (state == null)
                            state = states.Cast<ListEntryInfo>().FirstOrDefault(entry => string.Compare(entry.Value, item.PropertyValue, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0);

                        userProp.PropertyValue = state?.EntryID.ToString() ?? item.PropertyValue;
                        break;
                    }
                default:
                    userProp.PropertyValue = item.PropertyValue;
                    break;
            }
        }

        /// <summary>
        /// Get the value of the field with the given key, in order to pass it as a File Path to the profile property.
        /// Convert it to a string with a proper path
        /// </summary>
        /// <param name="context">The Action Context Object</param>
        /// <param name="key">The key was given as the first parameter</param>
        /// <returns>A string with the path of the file.</returns>
        private string GetFilePathFromField(ActionContext context, string key)
        {
            // Builds keys such as "Photo:FileIds" from the field name and a suffix.
            string computeKey(string tknName)
            {
                // Define the key
                return key + ":" + tknName;
            }

            var fieldType = context.GetFieldType(key).ToLower();
            switch (fieldType)
            {
                case "file-manager":
                case "upload.multi":
                    // Only the first id of a ';' separated list is used; an empty or non-numeric
                    // list, or an id with no file, gives no photo.
                    var fileIds = context[computeKey("FileIds")]?.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
                    if (!fileIds.Any() || !int.TryParse(fileIds.First(), out var fileId))
                        return null;
                    return FileManager.Instance.GetFile(fileId)?.PhysicalPath;
                // Single uploads keep the path under "<key>:FilePath"; other field types use the
                // field's own value.
                case "upload.single":
                    return context.DataStore[computeKey("FilePath")].ToString();
                default:
                    return context.DataStore[key]?.ToString();
            }
        }

        /// <summary>
        /// Returns the copy; a failed copy is rethrown with the source path and folder path added
        /// and the original kept as inner exception.
        /// </summary>
        private IFileInfo SaveFile(UserInfo user, IFileInfo file)
        {
            if (file == null)
            {
                return null;
            }

            var destinationFolder = FolderManager.Instance.GetUserFolder(user);

            try
            {
                return FileManager.Instance.CopyFile(file, destinationFolder);
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to upload user file " + file.PhysicalPath + " into folder " + destinationFolder.FolderPath + ". " + exc.Message, exc);
            }
        }

        /// <summary>
        /// Deletes a sized thumbnail beside the image, e.g. "photo.jpg" with type "s" gives
        /// "photo_s.jpg"; a missing file or failed delete is ignored.
        /// </summary>
        private void DeleteThumbnail(string imagePath, string type)
        {
            var ext = Path.GetExtension(imagePath);
            var thumbImgPath = imagePath.Substring(0, imagePath.Length - ext.Length) + "_" + type + ext;
            if (File.Exists(thumbImgPath))
            {
                try
                {
                    File.Delete(thumbImgPath);
                }
                catch
                {
                    // ignored
                }
            }
        }
    }

    /// <summary>
    /// One AdditionalProperties row resolved against the context: the target profile property name,
    /// the value to write, and whether that value came from token text or from a named field.
    /// </summary>
    class AdditionalPropertySettings
    {
        public string ProfilePropertyName { get; set; }
        public string ValueFieldName { get; set; }
        public string PropertyValue { get; set; }

        public bool IsExpression { get; set; }
        public bool IsField { get { return !IsExpression; } }

        public AdditionalPropertySettings(ActionContext context, SettingsDictionary itemDict, string propertyValueType)
        {
            ProfilePropertyName = itemDict.GetValue("UserProfileProperty", string.Empty);
            // Tokens are applied to the property name only when the row marks it as an expression.
            if (itemDict.IsExpression("UserProfileProperty"))
                ProfilePropertyName = context.ApplyAllTokens(ProfilePropertyName, null as ModuleInfo);

            // With a Text column the value is always token text, so it counts as an expression and
            // ValueFieldName stays unset.
            if (propertyValueType.Equals("Text", StringComparison.OrdinalIgnoreCase))
            {
                IsExpression = true;
                PropertyValue = context.ApplyAllTokens(itemDict.GetValue("PropertyValue", string.Empty), null as ModuleInfo);
                return;
            }

            ValueFieldName = itemDict.GetValue("PropertyValue", string.Empty);
            // An expression cell gets tokens applied, while any other cell is a field name
            // replaced by that field's value, e.g. "Country1" yields context["Country1"];
            // ValueFieldName keeps the raw cell for handlers that build keys from it.
            IsExpression = itemDict.IsExpression(nameof(AdditionalPropertySettings.PropertyValue));
            PropertyValue = IsExpression ? context.ApplyAllTokens(ValueFieldName, null as ModuleInfo) : context[ValueFieldName].ToString();
        }
    }
}
