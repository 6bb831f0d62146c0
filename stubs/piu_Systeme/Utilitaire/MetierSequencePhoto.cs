// Stand-in for the missing piu_Systeme library: only the members this back end calls.
// The photo store: table photo (one row per image, its file in the settings folder "Photos" as
// <no_photo>.<ext>, resized copies in Photos/<SIZE>/<no_photo>.jpg), sequencephoto and
// listesequencephoto (the ordered photos of a sequence).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RepCommon;
using RepGestionBase;

namespace piu_Systeme.Utilitaire
{
    public class MetierSequencePhoto
    {
        public class Photo
        {
            public long No_Photo;
            public TypeMedia typeMedia;
            internal Image Image;
            internal ImageFormat Format;
        }

        private readonly UserParams userParams;
        private long? noSequencePhoto;
        private bool dirtyLinks;
        private readonly List<Photo> photos = new List<Photo>();

        public MetierSequencePhoto(UserParams userParams) { this.userParams = userParams; }

        /// <summary>The sequence and its photos; a sequence in creation when the number is unknown.</summary>
        public static MetierSequencePhoto LoadFromSequencePhoto(ContexteMetier ctx, long noSequencePhoto)
        {
            var seq = new MetierSequencePhoto(ctx.UserParams);
            if (ctx.SqlGet<long?>("SELECT no_sequencephoto FROM sequencephoto WHERE no_sequencephoto = {0}", noSequencePhoto) == null) return seq;
            seq.noSequencePhoto = noSequencePhoto;
            using var cmd = ctx.Command("SELECT l.no_photo, COALESCE(p.typemedia, 0) FROM listesequencephoto l LEFT JOIN photo p USING (no_photo) WHERE l.no_sequencephoto = {0} ORDER BY l.index", noSequencePhoto);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) seq.photos.Add(new Photo { No_Photo = reader.GetInt64(0), typeMedia = (TypeMedia)System.Convert.ToInt32(reader.GetValue(1)) });
            return seq;
        }

        public bool IsCreation() => noSequencePhoto == null;

        public long GetSequencePhotoNoSequencePhoto() => noSequencePhoto ?? 0;

        public static ImageFormat GetImageFormat(string fileName)
        {
            switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".png": return ImageFormat.Png;
                case ".gif": return ImageFormat.Gif;
                case ".bmp": return ImageFormat.Bmp;
                default: return ImageFormat.Jpeg;
            }
        }

        public void AddPhoto(Image image, ImageFormat format, TypeMedia typeMedia)
        {
            photos.Add(new Photo { Image = image, Format = format ?? ImageFormat.Jpeg, typeMedia = typeMedia });
            dirtyLinks = true;
        }

        public void DeletePhoto(long noPhoto) => dirtyLinks |= photos.RemoveAll(p => p.No_Photo == noPhoto) > 0;

        public IEnumerable<Photo> GetPhotos() => photos;

        /// <summary>Photos of a use: those typed so and those typed Defaut (all of them for Defaut/tm_All).</summary>
        public IEnumerable<long> GetNoPhotos(TypeMedia typeMedia) => photos
            .Where(p => typeMedia == TypeMedia.Defaut || typeMedia == TypeMedia.tm_All || p.typeMedia == typeMedia || p.typeMedia == TypeMedia.Defaut)
            .Select(p => p.No_Photo);

        /// <summary>Puts the web photos first, then the purchase photos, in the given orders.</summary>
        public void Aligment(long[] web, long[] achat)
        {
            var order = (web ?? new long[0]).Concat(achat ?? new long[0]).ToList();
            var sorted = photos.OrderBy(p => order.IndexOf(p.No_Photo) < 0 ? int.MaxValue : order.IndexOf(p.No_Photo)).ToList();
            photos.Clear();
            photos.AddRange(sorted);
            dirtyLinks = true;
        }

        /// <summary>Makes this sequence a new one holding the same photos.</summary>
        public void CloneNew()
        {
            noSequencePhoto = null;
            dirtyLinks = true;
        }

        public void Sauvegarde(ContexteMetier ctx)
        {
            if (noSequencePhoto == null)
                noSequencePhoto = ctx.SqlGet<long>("INSERT INTO sequencephoto (nom) VALUES ('') RETURNING no_sequencephoto");
            var folder = ctx.Daemon.Folder("Photos");
            foreach (var p in photos.Where(p => p.Image != null))
            {
                var ext = p.Format.Equals(ImageFormat.Png) ? "png" : p.Format.Equals(ImageFormat.Gif) ? "gif" : p.Format.Equals(ImageFormat.Bmp) ? "bmp" : "jpg";
                p.No_Photo = ctx.SqlGet<long>("INSERT INTO photo (size, format, typemedia) VALUES (0, {0}, {1}) RETURNING no_photo", ext, (int)p.typeMedia);
                var file = Path.Combine(folder, p.No_Photo + "." + ext);
                p.Image.Save(file, p.Format);
                p.Image = null;
                ctx.SqlGet<object>("UPDATE photo SET size = {0}, t_lastmaj = now() WHERE no_photo = {1}", new FileInfo(file).Length, p.No_Photo);
            }
            if (!dirtyLinks) return;
            ctx.SqlGet<object>("DELETE FROM listesequencephoto WHERE no_sequencephoto = {0}", noSequencePhoto);
            int index = 0;
            foreach (var p in photos)
                ctx.SqlGet<object>("INSERT INTO listesequencephoto (no_sequencephoto, no_photo, index) VALUES ({0}, {1}, {2})", noSequencePhoto, p.No_Photo, index++);
            dirtyLinks = false;
        }

        /// <summary>The file of a photo at a size: null for an unknown photo, "" when it has no image,
        /// else the path (resized copies are made on first demand). Without a size, the user setting
        /// "TaillePhoto" (a PhotoSize name), else LARGE.</summary>
        public static Task<string> GetPhotoFileAsync(ContexteMetier ctx, long noPhoto, PhotoSize? photoSize)
        {
            string ext = null;
            long size = 0;
            using (var cmd = ctx.Command("SELECT COALESCE(format, 'jpg'), size FROM photo WHERE no_photo = {0} AND quarantaine = 0", noPhoto))
            using (var reader = cmd.ExecuteReader())
            {
                if (!reader.Read()) return Task.FromResult<string>(null);
                ext = reader.GetString(0);
                size = reader.IsDBNull(1) ? 0 : System.Convert.ToInt64(reader.GetValue(1));
            }
            if (size <= 0) return Task.FromResult("");
            var folder = ctx.Daemon.Folder("Photos");
            var original = Path.Combine(folder, noPhoto + "." + ext);
            if (!File.Exists(original)) return Task.FromResult("");
            var wanted = photoSize ?? (Enum.TryParse<PhotoSize>(ctx.UserParams.GetString("TaillePhoto"), true, out var s) ? s : PhotoSize.LARGE);
            if (wanted == PhotoSize.ORIGINAL) return Task.FromResult(original);
            var file = Path.Combine(folder, wanted.ToString(), noPhoto + ".jpg");
            if (!File.Exists(file))
            {
                int max = wanted == PhotoSize.SMALL ? 160 : wanted == PhotoSize.MEDIUM ? 400 : 800;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using var image = Image.FromFile(original);
                double ratio = Math.Min(1.0, (double)max / Math.Max(image.Width, image.Height));
                using var resized = new Bitmap(image, Math.Max(1, (int)(image.Width * ratio)), Math.Max(1, (int)(image.Height * ratio)));
                resized.Save(file, ImageFormat.Jpeg);
            }
            return Task.FromResult(file);
        }
    }
}
