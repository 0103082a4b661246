/*
 * File-system and mail implementations of the Application interfaces, for a host without a web
 * server. UserAccessor returns whatever name the host set. FotoAccessor writes uploads under
 * staticfiles, user photos by user id and course images by course code, and DeleteFoto rebuilds
 * the same path to remove a photo. MailService chooses per message between SMTP and a pickup
 * folder, based on the Mail settings.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using Application.Fotos;
using Application.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Example
{
    /// <summary>
    /// The signed-in user's name; a web host would read it from the request's claims.
    /// </summary>
    public class UserAccessor : IUserAccessor
    {
        /// <summary>
        /// Settable so the host can assign the current user; Wiring registers one instance, so the
        /// name is shared by every scope.
        /// </summary>
        public string UserName { get; set; }

        public string GetUsername() => UserName;
    }

    /// <summary>
    /// Stores uploaded images on disk under staticfiles/ of the content root.
    /// </summary>
    public class FotoAccessor : IFotoAccessor
    {
        private readonly string _root;

        public FotoAccessor(string contentRoot)
        {
            _root = Path.Combine(contentRoot, "staticfiles");
        }

        public async Task<FotoUploadResult> AddFoto(IFormFile file, string userId)
        {
            // The stored name is a fresh Guid plus the original extension, e.g. a.jpg becomes
            // <guid>.jpg, so one user's uploads never collide.
            var id = Guid.NewGuid();
            var name = id + Path.GetExtension(file.FileName);
            await Save(file, Path.Combine(_root, "Fotos", userId, name));
            return new FotoUploadResult { Id = id, ImageName = name };
        }

        public bool DeleteFoto(string userId, string url)
        {
            // Uses the same layout as AddFoto; a missing file returns false instead of throwing.
            var path = Path.Combine(_root, "Fotos", userId, url);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        public async Task<FotoUploadResult> AddPhoto(IFormFile file, string codigoCurso, bool isImage)
        {
            if (file == null) return null;
            // The name depends only on the kind and extension, e.g. image.png, so a new upload
            // replaces that course's previous image or banner.
            var name = (isImage ? "image" : "banner") + Path.GetExtension(file.FileName);
            await Save(file, Path.Combine(_root, "Cursos", codigoCurso, name));
            // ImageName is a path relative to staticfiles, unlike AddFoto's bare name, and this
            // Guid is not part of any file name.
            return new FotoUploadResult { Id = Guid.NewGuid(), ImageName = $"Cursos/{codigoCurso}/{name}" };
        }

        private static async Task Save(IFormFile file, string path)
        {
            // Creates any missing folders first; File.Create then overwrites a file already at
            // that path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = File.Create(path);
            await file.CopyToAsync(stream);
        }
    }

    /// <summary>
    /// Sends HTML mail through an SMTP host, or drops it as .eml files in a pickup folder when
    /// no host is set.
    /// </summary>
    public class MailService : IMailService
    {
        private readonly IConfiguration _settings;
        private readonly string _contentRoot;

        public MailService(IConfiguration settings, string contentRoot)
        {
            _settings = settings;
            _contentRoot = contentRoot;
        }

        public async Task SendEmailAsync(string toEmail, string subject, string htmlBody)
        {
            using var message = new MailMessage(_settings["From"], toEmail, subject, htmlBody) { IsBodyHtml = true };
            using var client = new SmtpClient();
            // A missing or empty Host switches to pickup delivery, decided on each send.
            if (string.IsNullOrEmpty(_settings["Host"]))
            {
                // Relative to the content root; PickupDirectory defaults to mail.
                var pickup = Path.Combine(_contentRoot, _settings["PickupDirectory"] ?? "mail");
                Directory.CreateDirectory(pickup);
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = pickup;
            }
            else
            {
                client.Host = _settings["Host"];
                // Defaults to 25; a value that is not a number makes int.Parse throw
                // FormatException.
                client.Port = int.Parse(_settings["Port"] ?? "25");
            }
            await client.SendMailAsync(message);
        }
    }
}
