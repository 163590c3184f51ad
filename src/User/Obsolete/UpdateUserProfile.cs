/*
 * Updates a DNN user's profile, display name, email and optionally password from the action's data
 * store. GetUser picks the target user: the one matching UserIdentifier, or else the logged-in
 * user. ExpandTokens then adds name, code and entry-id keys for Country, Region and USState
 * values. It has to run before the property loop, because the Country, Region and USState branches
 * read those added keys. The loop writes each data-store key that maps to a profile property
 * definition, branching on the property's data type. After the loop the profile is saved, the
 * password is changed if requested, and UserController.UpdateUser saves the user last.
 */
using PlantAnApp.Exceptions;
using PlantAnApp.Licensing;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Licensing.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lists.Models;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Common.Lists;
using DotNetNuke.Entities.Profile;
using FileManager = DotNetNuke.Services.FileSystem.FileManager;
using System.IO;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Abstractions.Portals;

namespace SelteRo.Common.Actions.User.Obsolete
{
    public class UpdateUserProfile : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
    {
        /// <summary>
        /// The feature is always the Users flag, whatever actionInfo holds.
        /// </summary>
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


        /// <summary>
        /// Tokens are applied to this value. If it is empty or matches no user on the portal, the
        /// logged-in user is updated instead.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string UserIdentifier { get; set; }

        [ActionParameter]
        public bool OvewriteImages { get; set; }

        /// <summary>
        /// This is either a data-store key or a literal address. If a field with this name exists,
        /// its value is used; otherwise the string itself becomes the email.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string UpdateEmail { get; set; }

        [ActionParameter]
        public bool UpdatePassword { get; set; }

        /// <summary>
        /// This follows the same rule as UpdateEmail: a matching data-store key supplies the value,
        /// otherwise the text itself is used.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string UpdateDisplayName { get; set; }

        /// <summary>
        /// This holds profile property names, one per line. Tokens are applied to each line, and
        /// names are compared case-insensitively against the profile property names.
        /// </summary>
        [ActionParameter]
        public string IgnoredProperties { get; set; }



        /// <summary>
        /// Nothing is prepared here; all the work happens in Execute.
        /// </summary>
        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {

        }



        /// <summary>
        /// This always returns null. Its effects are the saved profile, the saved user and the
        /// optional password change.
        /// </summary>
        public IActionResult Execute(ActionContext context)
        {
            // A null value is turned into an empty string so that the Split below never runs on
            // null.
            IgnoredProperties = IgnoredProperties ?? "";

            // This prefers the context's portal settings and falls back to the current portal. It
            // throws if neither is available.
            var portal = context.PortalSettings ?? DotNetNuke.Entities.Portals.PortalController.Instance.GetCurrentSettings() ?? throw new Exception("Invalid portal");

            var user = GetUser(context, portal.PortalId);
            if (user == null)
                throw new PlantAnApp.Exceptions.InternalException("Could not find an user with the provided identifier: '" + UserIdentifier + "', and no user is logged in.", "Something went wrong. Please contact the site administrator if the problem persists.");
            // This adds keys such as "Country:CountryEntryId". The Country, Region and USState
            // branches in the loop below read them.
            ExpandTokens(context);
            // Both "\n" and "\r\n" line endings split, and blank lines are dropped. For example,
            // "Photo\r\n\r\nBiography" becomes ["Photo", "Biography"].
            List<string> ignoreProps = IgnoredProperties.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(line => context.ApplyAllTokens(line)).ToList();


            // all fields
            foreach (string key in context.DataStore.Keys)
            {
                // Keys with no matching profile property definition are skipped, as are
                // definitions whose id is Null.NullInteger. This covers the keys that ExpandTokens
                // added.
                var prop = GetDefinition(user.PortalID, context.Settings, key);
                if (prop == null || prop.PropertyDefinitionId == Null.NullInteger)
                    continue;


                var dnnProp = user.Profile.GetProperty(prop.PropertyName);
                // if property does not exist in user profile, skip it
                if (dnnProp == null)
                    continue;

                if (ignoreProps.Contains(dnnProp.PropertyName, StringComparer.OrdinalIgnoreCase))
                    continue;

                // The definition's DataType is the id of a DNN list entry, and that entry's Value
                // names the type, such as "Image". A missing entry is treated as a hard error
                // rather than a skip.
                var datatype = new ListController().GetListEntryInfo(prop.DataType);
                if (datatype == null)
                    throw new Exception("Could not find data type " + prop.DataType);

                //Country
                if (datatype.Value == "Country" && context.DataStore[key + ":CountryName"] != null)
                {
                    // The stored value is the list item's Path, which ExpandTokens wrote under
                    // "Country:CountryEntryId". The other derived keys are not stored.
                    user.Profile.SetProfileProperty(prop.PropertyName, context.DataStore[key + ":" + key + "EntryId"].ToString());
                }
                //Region
                else if (datatype.Value == "Region" && context.DataStore[key + ":RegionName"] != null)
                {
                    user.Profile.SetProfileProperty(prop.PropertyName, context.DataStore[key + ":" + key + "EntryId"].ToString());
                }
                //USState
                else if (datatype.Value == "USState" && context.DataStore[key + ":StateName"] != null)
                {
                    // For USState the key uses "State", matching the name mapping in ExpandTokens
                    // ("USState:StateEntryId").
                    user.Profile.SetProfileProperty(prop.PropertyName, context.DataStore[key + ":StateEntryId"].ToString());
                }
                //Image
                else if (datatype.Value == "Image")
                {
                    // How the path is found depends on the field type (see GetFilePathFromField).
                    // A null or empty path leaves the property unchanged.
                    string imgPath = GetFilePathFromField(context, key);

                    if (!string.IsNullOrEmpty(imgPath))
                    {
                        // The file has to be registered with the DNN file system. If it is not,
                        // the update aborts with a message suggesting a FileManager sync.
                        var finfo = FileService.GetFile2(imgPath, context.PortalSettings);
                        if (finfo == null)
                        {
                            throw new PlantAnApp.Exceptions.InternalException("The selected profile photo was not found", "The selected profile photo was not found in DNN FileManager. Please check if FileManager is synchronized");
                        }

                        // The image is copied into the user's own folder, and the profile then
                        // points at the copy's FileId.
                        finfo = SaveFile(portal, user, finfo);

                        //trigger the property update
                        user.Profile.SetProfileProperty(prop.PropertyName, "-1");
                        user.Profile.SetProfileProperty(prop.PropertyName, finfo == null ? "-1" : finfo.FileId.ToString());

                        // This removes resized variants that sit next to the copied file. For
                        // example, for ".../photo.jpg" it deletes "photo_l.jpg", "photo_s.jpg" and
                        // "photo_xs.jpg" if they exist.
                        DeleteThumbnail(finfo.PhysicalPath, "l");
                        DeleteThumbnail(finfo.PhysicalPath, "s");
                        DeleteThumbnail(finfo.PhysicalPath, "xs");
                    }
                }
                else
                {
                    // Any other data type takes the field's string value as is, without
                    // conversion.
                    dnnProp.PropertyValue = context.DataStore[key].ToString();
                }
            }



            // update display name and email
            if (!string.IsNullOrEmpty(UpdateDisplayName))
            {
                // For example, if UpdateDisplayName is "FullName" and the data store has a
                // "FullName" field, that field's value is used. Otherwise the text "FullName"
                // itself becomes the display name.
                user.DisplayName = context.DataStore.ContainsKey(UpdateDisplayName) ? context.DataStore[UpdateDisplayName].ToString() : UpdateDisplayName;
            }
            if (!string.IsNullOrEmpty(UpdateEmail))
            {
                user.Email = context.DataStore.ContainsKey(UpdateEmail) ? context.DataStore[UpdateEmail].ToString() : UpdateEmail;
            }

            // DNN are some old bugs, when modifying the superuser (member with super user/ PaaSAdministartor/Administrator role) it wont work
            // the fix is to clear the cache
            if (user.UserID == portal.AdministratorId)
            {
                DotNetNuke.Common.Utilities.DataCache.ClearPortalCache(portal.PortalId, true);
            }

            // The profile properties are saved here, before the password check. An invalid
            // password thrown below therefore leaves these profile changes persisted.
            DotNetNuke.Entities.Profile.ProfileController.UpdateUserProfile(user, user.Profile.ProfileProperties);


            //Changing the password
            if (UpdatePassword)
            {
                // This takes the first field whose InputTypeStr is "open-password" or
                // "open-password-confirm", so either the password field or its confirmation may be
                // picked.
                var passwordField = context.DataStore.Select(x => x.Value).FirstOrDefault(x => x.Data != null && x.Data.ContainsKey("InputTypeStr") && (x.Data["InputTypeStr"].ToString() == "open-password" || x.Data["InputTypeStr"].ToString() == "open-password-confirm"));
                // When no such field exists, it falls back to the "password" or "newpassword"
                // keys. If neither is present, password stays null and no change happens.
                string password = passwordField != null ? passwordField.ToString() : GetPassword(context.DataStore);

                // DNN's password rules are checked before anything is changed. A null password
                // skips the check.
                if (password != null && !DotNetNuke.Entities.Users.UserController.ValidatePassword(password))
                {
                    throw new Exception("Invalid Password");
                }

                if (!string.IsNullOrEmpty(password))
                {
                    // ChangePassword takes the current password as its second argument. The value
                    // returned by the reset is passed there, so the user's existing password never
                    // has to be known.
                    string token = DotNetNuke.Entities.Users.UserController.ResetPassword(user, "");
                    DotNetNuke.Entities.Users.UserController.ChangePassword(user, token, password);
                }
            }

            // This saves the user record, including the display name and email set above.
            DotNetNuke.Entities.Users.UserController.UpdateUser(user.PortalID, user);
            return null;
        }


        /// <summary>
        /// This returns null only when no user matches the identifier and nobody is logged in
        /// (UserID of 0 or less).
        /// </summary>
        private UserInfo GetUser(ActionContext context, int portalId)
        {
            UserInfo user = null;

            if (!UserIdentifier.IsNullOrWhitespace())
                user = UserService.FindOnPortal(UserIdentifier, portalId);


            if (user == null)
            {
                if (context.User == null || context.User.UserID <= 0)
                    return null;
                user = context.User;
            }
            // A superuser found with a real portal id is reloaded by UserID with portal id
            // Null.NullInteger. The update then works on the record for that portal id, and if
            // that reload finds nobody, this throws.
            if (user.IsSuperUser && user.PortalID != Null.NullInteger)
            {
                user = DotNetNuke.Entities.Users.UserController.Instance.GetUserById(Null.NullInteger, user.UserID);
                if (user == null)
                    throw new Exception("Invalid super user");
            }
            return user;
        }


        /// <summary>
        /// The branch is chosen by the lower-cased field type. The file-manager and multi-upload
        /// types resolve a file id through DNN. "upload.single" reads the "&lt;key&gt;:FilePath"
        /// entry. Any other type uses the field's own value.
        /// </summary>
        private string GetFilePathFromField(ActionContext context, string key)
        {
            Func<string, string> keyGen = (tknName) => { return key + ":" + tknName; };
            var fieldType = context.GetFieldType(key).ToLower();

            switch (fieldType)
            {
                case "file-manager":
                case "upload.multi":
                    {
                        // Only the first id in the semicolon-separated list is used; a non-numeric
                        // first id, or one with no file, means there is no image.
                        string[] fileIds = context[keyGen("FileIds")]?.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
                        if (fileIds.Any() && int.TryParse(fileIds.First(), out int fileId))
                            return FileManager.Instance.GetFile(fileId)?.PhysicalPath;
                        return null;
                    }

                case "upload.single":
                    return context.DataStore[keyGen("FilePath")].ToString();

                // For unrecognised field types, the raw field value is taken as the image path,
                // and a null value means there is no image.
                default:
                    {
                        var imgUrl = context.DataStore[key];
                        if (imgUrl == null)
                            return null;
                        return imgUrl.ToString();
                    }
            }
        }


        /// <summary>
        /// "password" wins over "newpassword" when both are present. It returns null when neither
        /// key exists.
        /// </summary>
        private string GetPassword(IDictionary<string, ContextField> dataStore)
        {
            if (dataStore.ContainsKey("password"))
            {
                return dataStore["password"].ToString();
            }
            else if (dataStore.ContainsKey("newpassword"))
            {
                return dataStore["newpassword"].ToString();
            }

            return null;
        }


        /// <summary>
        /// This builds the variant name by inserting "_" plus the type before the extension. Delete
        /// errors are swallowed so that thumbnail cleanup never aborts the profile update.
        /// </summary>
        private void DeleteThumbnail(string imagePath, string type)
        {
            string ext = Path.GetExtension(imagePath);
            string resizedImage = imagePath.Substring(0, imagePath.Length - ext.Length) + "_" + type + ext;

            if (File.Exists(resizedImage))
            {
                try
                {
                    File.Delete(resizedImage);
                }
                catch { }
            }
        }


        /// <summary>
        /// This copies the file into the DNN folder that GetUserFolder returns for the user, and
        /// returns the new file record. A null file returns null. A copy failure is rethrown with
        /// the source path and the target folder in the message.
        /// </summary>
        private IFileInfo SaveFile(IPortalSettings portal, UserInfo user, IFileInfo file)
        {
            if (file == null)
                return null;

            var fld = DotNetNuke.Services.FileSystem.FolderManager.Instance.GetUserFolder(user);
            //Make sure DNN recognize the uploaded file
            try
            {
                return FileManager.Instance.CopyFile(file, fld);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to upload user file " + file.PhysicalPath + " into folder " + fld.FolderPath + ". " + ex.Message, ex);
            }
        }




        /// <summary>
        /// It looks up the exact key first, then the key with spaces removed. For example, "First
        /// Name" falls back to the definition "FirstName".
        /// </summary>
        private DotNetNuke.Entities.Profile.ProfilePropertyDefinition GetDefinition(int portalId, SettingsDictionary settings, string key)
        {
            var field = DotNetNuke.Entities.Profile.ProfileController.GetPropertyDefinitionByName(portalId, key);
            if (field != null)
                return field;

            //for fields that have a space in them
            field = DotNetNuke.Entities.Profile.ProfileController.GetPropertyDefinitionByName(portalId, key.Replace(" ", ""));
            return field;
        }



        /// <summary>
        /// Only keys named exactly "Country", "Region" or "USState" are expanded. An empty value
        /// writes empty Name, Code and EntryId entries. A value with no matching list option
        /// throws.
        /// </summary>
        private void ExpandTokens(ActionContext context)
        {
            HashSet<string> expandableFields = new HashSet<string>()
            {
                "Country", "Region", "USState"
            };

            // The matching keys are copied into a list first, because the loop below adds entries
            // to the same DataStore.
            List<string> keys = context.DataStore.Keys.Where(x => expandableFields.Contains(x)).ToList();


            /* find the fields that contain list of items */
            foreach (var key in keys)
            {
                var name = key == "USState" ? "State" : key; //the Users' profile states are exposed as USState, yet the UserInfo property is State
                var value = context.DataStore[key].ToString();

                if (value == "")
                {
                    context.DataStore[string.Format("{0}:{1}Name", key, name)] = new ContextField() { Id = null, ValueObj = "" };
                    context.DataStore[string.Format("{0}:{1}Code", key, name)] = new ContextField() { Id = null, ValueObj = "" };
                    context.DataStore[string.Format("{0}:{1}EntryId", key, name)] = new ContextField() { Id = null, ValueObj = "" };
                }
                else
                {
                    // The submitted value may match an option's Value, Path or Text. For example,
                    // a Country option whose Text is "Canada" matches the input "Canada", and its
                    // Path becomes the EntryId.
                    var item = ListService.GetOptions(key, context).FirstOrDefault(x => x.Value.ToString() == value || x.Path.ToString() == value || x.Text.ToString() == value);

                    if (item == null)
                        throw new Exception("The " + key + "list of items does not contain the value " + value);

                    //these will be replaced with the backend ToString value
                    //the ContextField is recognized
                    context.DataStore[string.Format("{0}:{1}Name", key, name)] = new ContextField() { Id = item.Text, ValueObj = item.Text };
                    context.DataStore[string.Format("{0}:{1}Code", key, name)] = new ContextField() { Id = item.Value.ToString(), ValueObj = item.Value };
                    context.DataStore[string.Format("{0}:{1}EntryId", key, name)] = new ContextField() { Id = item.Path, ValueObj = item.Path };
                }
            }
        }
    }
}
