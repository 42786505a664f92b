/*
 * Plain data holders passed between the gallery client, the session store and callers: the
 * signed-in user, a listed collection, a file queued for upload with its own visibility flag, an
 * upload outcome and an open topic. None of them validates or copies its values.
 */
namespace FenraTec
{
    public class GalleryUserInfo
    {
        public string Id;
        public string Email;
        public string DisplayName;
    }

    public class GalleryCollectionInfo
    {
        public int Id;
        public string Title;
        public bool IsPublic;
        public int Count;
    }

    public class GalleryUploadFileItem
    {
        public string FilePath;
        public bool IsPublic;
        public GalleryUploadFileItem(string filePath, bool isPublic)
        {
            FilePath = filePath;
            IsPublic = isPublic;
        }
    }

    public class GalleryUploadResult
    {
        public bool Success;
        public string ErrorMessage;
        public int CollectionId;
        public int ImageCount;
        public string GalleryUrl;
    }

    public class GalleryTopicInfo
    {
        public int Id;
        public string Slug;
        public string Title;
        public bool IsOpen;
    }
}
