namespace WcfServiceLibrary.Resources
{
    using System.ComponentModel;
    using System.Resources;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Text
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Text()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new System.Resources.ResourceManager("WcfServiceLibrary.Resources.Text", typeof(Text).Assembly);
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string Aborted
        {
            get
            {
                return ResourceManager.GetString("Aborted", resourceCulture);
            }
        }

        internal static string AccountNotFound
        {
            get
            {
                return ResourceManager.GetString("AccountNotFound", resourceCulture);
            }
        }

        internal static string AlbumControls
        {
            get
            {
                return ResourceManager.GetString("AlbumControls", resourceCulture);
            }
        }

        internal static string ChangeSecurity
        {
            get
            {
                return ResourceManager.GetString("ChangeSecurity", resourceCulture);
            }
        }

        internal static string FB_Custom
        {
            get
            {
                return ResourceManager.GetString("FB_Custom", resourceCulture);
            }
        }

        internal static string FB_Delete_AccessDenied
        {
            get
            {
                return ResourceManager.GetString("FB_Delete_AccessDenied", resourceCulture);
            }
        }

        internal static string FB_Delete_Link
        {
            get
            {
                return ResourceManager.GetString("FB_Delete_Link", resourceCulture);
            }
        }

        internal static string FB_Everyone
        {
            get
            {
                return ResourceManager.GetString("FB_Everyone", resourceCulture);
            }
        }

        internal static string FB_Friends
        {
            get
            {
                return ResourceManager.GetString("FB_Friends", resourceCulture);
            }
        }

        internal static string FB_FriendsOfFriends
        {
            get
            {
                return ResourceManager.GetString("FB_FriendsOfFriends", resourceCulture);
            }
        }

        internal static string HideTab
        {
            get
            {
                return ResourceManager.GetString("HideTab", resourceCulture);
            }
        }

        internal static string InvalidAccount
        {
            get
            {
                return ResourceManager.GetString("InvalidAccount", resourceCulture);
            }
        }

        internal static string InvalidPath
        {
            get
            {
                return ResourceManager.GetString("InvalidPath", resourceCulture);
            }
        }

        internal static string Login
        {
            get
            {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }

        internal static string Logs
        {
            get
            {
                return ResourceManager.GetString("Logs", resourceCulture);
            }
        }

        internal static string MobilePhotos
        {
            get
            {
                return ResourceManager.GetString("MobilePhotos", resourceCulture);
            }
        }

        internal static string NotAllowed
        {
            get
            {
                return ResourceManager.GetString("NotAllowed", resourceCulture);
            }
        }

        internal static string NotFound
        {
            get
            {
                return ResourceManager.GetString("NotFound", resourceCulture);
            }
        }

        internal static string RemoveShare
        {
            get
            {
                return ResourceManager.GetString("RemoveShare", resourceCulture);
            }
        }

        internal static string RequireAuthorization
        {
            get
            {
                return ResourceManager.GetString("RequireAuthorization", resourceCulture);
            }
        }

        internal static string Restore
        {
            get
            {
                return ResourceManager.GetString("Restore", resourceCulture);
            }
        }

        internal static string SetAccessTokenNotCalled
        {
            get
            {
                return ResourceManager.GetString("SetAccessTokenNotCalled", resourceCulture);
            }
        }

        internal static string SetAlbumPwd
        {
            get
            {
                return ResourceManager.GetString("SetAlbumPwd", resourceCulture);
            }
        }

        internal static string SetTabPwd
        {
            get
            {
                return ResourceManager.GetString("SetTabPwd", resourceCulture);
            }
        }

        internal static string Share
        {
            get
            {
                return ResourceManager.GetString("Share", resourceCulture);
            }
        }

        internal static string SharedList
        {
            get
            {
                return ResourceManager.GetString("SharedList", resourceCulture);
            }
        }

        internal static string UpdateAlbumCover
        {
            get
            {
                return ResourceManager.GetString("UpdateAlbumCover", resourceCulture);
            }
        }

        internal static string Z_DisableDownload
        {
            get
            {
                return ResourceManager.GetString("Z_DisableDownload", resourceCulture);
            }
        }

        internal static string Z_Invisible
        {
            get
            {
                return ResourceManager.GetString("Z_Invisible", resourceCulture);
            }
        }

        internal static string Z_Pwd
        {
            get
            {
                return ResourceManager.GetString("Z_Pwd", resourceCulture);
            }
        }

        internal static string Z_SortKeys_Albums_Created
        {
            get
            {
                return ResourceManager.GetString("Z_SortKeys_Albums_Created", resourceCulture);
            }
        }

        internal static string Z_SortKeys_Albums_Firstdate
        {
            get
            {
                return ResourceManager.GetString("Z_SortKeys_Albums_Firstdate", resourceCulture);
            }
        }

        internal static string Z_SortKeys_Albums_Name
        {
            get
            {
                return ResourceManager.GetString("Z_SortKeys_Albums_Name", resourceCulture);
            }
        }

        internal static string Z_SortKeys_Albums_Updated
        {
            get
            {
                return ResourceManager.GetString("Z_SortKeys_Albums_Updated", resourceCulture);
            }
        }

        internal static string Z_SortKeys_Photos_Custom
        {
            get
            {
                return ResourceManager.GetString("Z_SortKeys_Photos_Custom", resourceCulture);
            }
        }

        internal static string Z_SortKeys_Photos_Inserted
        {
            get
            {
                return ResourceManager.GetString("Z_SortKeys_Photos_Inserted", resourceCulture);
            }
        }

        internal static string Z_Wtm
        {
            get
            {
                return ResourceManager.GetString("Z_Wtm", resourceCulture);
            }
        }
    }
}
