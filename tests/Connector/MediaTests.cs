/*
 * Tests of the connector's media jobs, run against the in-process connector over the routes the
 * front end calls: the screenshot catalogue (images saved where the capture keeps them, as the
 * simulator window to capture is not here, and the capture's error path), the document library
 * and the custom background image, the scratchpad with its session expiry, and the aircraft
 * photo, airline logo and background-preset lookups. The photo and logo services are the
 * hosted-services stand-in, answering from files put into its data folder; answers it never gives
 * are replayed through UpstreamReplay (see ConnectorTestHelpers.cs).
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Drives the connector's media routes through the shared fixture's HTTP helpers. Tests seed
    /// files straight into the screenshot folder, the manuals library, the web root and the
    /// hosted-services data folder, then check both the replies and what is left on disk. xUnit
    /// builds a new instance for every test, so the constructor takes a fresh ConnectorFileSnapshot
    /// of the screenshot metadata, settings, scratchpad and background files, and Dispose hands it
    /// back after the test. Every file or folder a test creates is registered with DeleteOnDispose.
    /// Random Guid-based ids, registrations and ICAO codes keep tests apart even where the
    /// connector caches answers. The shared collection makes xUnit run these tests one at a time
    /// with the collection's other classes, so the shared folders are not written concurrently.
    /// </summary>
    [Collection(ConnectorCollection.Name)]
    public sealed class MediaTests : IDisposable
    {
        /// <summary>
        /// One fixture serves every test in the collection, so anything the connector caches
        /// outlives a single test; this is why the lookups below use fresh random keys.
        /// </summary>
        private readonly ConnectorFixture _c;
        /// <summary>
        /// Disposed after each test, so the four files named in the constructor and every path
        /// registered through DeleteOnDispose are dealt with before the next test starts.
        /// </summary>
        private readonly ConnectorFileSnapshot _files;

        /// <summary>
        /// Runs before each test. The screenshot folder must exist before tests count its files or
        /// write into it. The snapshot must be taken before any test writes.
        /// </summary>
        public MediaTests(ConnectorFixture c)
        {
            _c = c;
            Directory.CreateDirectory(UserDataStorage.ScreenshotsFolder);
            _files = new ConnectorFileSnapshot(ScreenshotMetadataPath, ConnectorFiles.Settings,
                UserDataStorage.ScratchpadStatePath, UserDataStorage.CustomBackgroundJsonPath);
        }

        /// <summary>
        /// Without this, metadata entries, pads, seeded images and manual folders would leak into
        /// later tests and break their before-and-after file counts.
        /// </summary>
        public void Dispose() => _files.Dispose();

        /// <summary>
        /// Metadata keyed by screenshot id, stored inside the screenshot folder itself, so it is
        /// one of the files counted by Directory.GetFiles in the refusal tests.
        /// </summary>
        private static string ScreenshotMetadataPath => Path.Combine(UserDataStorage.ScreenshotsFolder, "metadata.json");

        // ── Screenshots ─────────────────────────────────────────────────────────────────────

        [Fact]
        public async Task Saved_screenshots_are_listed_and_served_with_their_thumbnails()
        {
            // The tagged shot gets a metadata entry and the untagged PNG gets none, so the
            // connector must fill in the untagged entry itself, with Aircraft reported as Unknown.
            string tagged = SaveScreenshot(Jpeg(640, 360), ".jpg");
            // A 30 by 17 JPEG stored inline as a data URL, so the test can later check that these
            // exact bytes become the cached thumbnail instead of a regenerated image.
            byte[] embeddedThumb = Jpeg(30, 17);
            WriteScreenshotMetadata(tagged, new JObject
            {
                ["Timestamp"] = "2024-05-01T10:00:00.0000000Z",
                ["Aircraft"] = "A320neo",
                ["Latitude"] = 51.47,
                ["Image"] = "data:image/jpeg;base64," + Convert.ToBase64String(embeddedThumb)
            });
            byte[] untaggedImage = Png(1920, 1080);
            // Its bytes are kept so the plain get by id can be compared byte for byte.
            string untagged = SaveScreenshot(untaggedImage, ".png");

            // The headers are kept for their ETag, which the revalidation request below sends
            // back.
            var (status, body, headers) = await _c.GetBytesAsync("/lanronor/screenshots/get");
            Assert.Equal(HttpStatusCode.OK, status);
            // DateParseHandling.None keeps Timestamp as raw text; with Newtonsoft's default it
            // would become a DateTime and be re-serialised in a different form for the
            // exact-string assertion.
            var items = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(body),
                new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })["items"];
            var entry = (JObject)items[tagged];
            Assert.Equal("A320neo", (string)entry["Aircraft"]);
            Assert.Equal("2024-05-01T10:00:00.0000000Z", (string)entry["Timestamp"]);
            // The inline image is stripped from the listing and a ThumbnailVersion is given
            // instead, so the catalogue carries no image data.
            Assert.Null(entry["Image"]);
            Assert.False(string.IsNullOrEmpty((string)entry["ThumbnailVersion"]));
            Assert.Equal("Unknown", (string)items[untagged]["Aircraft"]);

            // An unchanged catalogue is only revalidated.
            var (revalidated, _, _) = await _c.GetBytesAsync("/lanronor/screenshots/get", ("If-None-Match", headers.ETag.ToString()));
            Assert.Equal(HttpStatusCode.NotModified, revalidated);

            // Without the render route, a get with an id returns the stored file unchanged.
            var (imageStatus, image, _) = await _c.GetBytesAsync("/lanronor/screenshots/get?id=" + untagged);
            Assert.Equal(HttpStatusCode.OK, imageStatus);
            Assert.Equal(untaggedImage, image);

            // The thumbnail embedded in the metadata moved into the thumbnail cache; an image
            // without one gets a thumbnail 300 pixels wide.
            var (_, migrated, _) = await _c.GetBytesAsync("/lanronor/screenshots/render?id=" + tagged + "&thumb=1");
            Assert.Equal(embeddedThumb, migrated);
            var (_, made, _) = await _c.GetBytesAsync("/lanronor/screenshots/render?id=" + untagged + "&thumb=1");
            using (var thumb = new Bitmap(new MemoryStream(made)))
            {
                // 300 by 169 keeps the 1920 by 1080 aspect ratio: 1080 × 300 / 1920 = 168.75,
                // rounded to 169. The thumbnail is a JPEG even though the source is a PNG.
                Assert.Equal(new Size(300, 169), thumb.Size);
                Assert.Equal(ImageFormat.Jpeg.Guid, thumb.RawFormat.Guid);
            }
        }

        [Fact]
        public async Task An_edited_screenshot_is_saved_beside_the_original_with_its_metadata()
        {
            string id = SaveScreenshot(Jpeg(320, 180), ".jpg");
            // An empty Image value means there is no inline thumbnail to carry over into the
            // edit's entry.
            WriteScreenshotMetadata(id, new JObject { ["Aircraft"] = "B738", ["Latitude"] = 47.1, ["Image"] = "" });

            JObject saved = null;
            // The reply is the handler's own: the shared acknowledgement is not written after it.
            Assert.DoesNotContain("Error handling request", await ConnectorConsole.DuringAsync(async () =>
                saved = await _c.PostJsonAsync("/lanronor/screenshots/save", new
                {
                    id,
                    dataUrl = "data:image/png;base64," + Convert.ToBase64String(Png(600, 300))
                })));

            // The edit gets its own id, starting with the original id followed by _edit_, so the
            // original file and its entry stay where they were.
            string editId = (string)saved["id"];
            Assert.True((bool)saved["saved"]);
            Assert.StartsWith(id + "_edit_", editId);
            // The edit is expected under a .jpg name even though a PNG was sent. Bitmap reads the
            // file by its content, so the size check shows the sent image itself was stored.
            string editPath = Path.Combine(UserDataStorage.ScreenshotsFolder, editId + ".jpg");
            // Registered only here because the edit's id is known only from the reply.
            _files.DeleteOnDispose(editPath);
            using (var edited = new Bitmap(editPath))
                Assert.Equal(new Size(600, 300), edited.Size);
            Assert.True(File.Exists(Path.Combine(UserDataStorage.ScreenshotsFolder, id + ".jpg")));
            var metadata = JObject.Parse(File.ReadAllText(ScreenshotMetadataPath));
            // The edit copies the original's metadata fields, so the catalogue lists it with the
            // same aircraft and position.
            Assert.Equal("B738", (string)metadata[editId]["Aircraft"]);
            Assert.Equal(47.1, (double)metadata[editId]["Latitude"]);
            Assert.NotNull(metadata[id]);

            var catalogue = await _c.GetJsonAsync("/lanronor/screenshots/get");
            Assert.Equal("B738", (string)catalogue["items"][editId]["Aircraft"]);
        }

        [Fact]
        public async Task Deleting_a_screenshot_removes_every_image_of_it_its_thumbnail_and_its_metadata()
        {
            // The id has two images with different extensions, and a thumbnail is rendered first.
            // The delete therefore has an image of each kind plus a cache file to remove.
            string id = SaveScreenshot(Jpeg(64, 64), ".jpg");
            File.WriteAllBytes(Path.Combine(UserDataStorage.ScreenshotsFolder, id + ".png"), Png(64, 64));
            WriteScreenshotMetadata(id, new JObject { ["Aircraft"] = "C172" });
            Assert.Equal(HttpStatusCode.OK, (await _c.GetBytesAsync("/lanronor/screenshots/render?id=" + id + "&thumb=1")).Status);

            var deleted = await _c.PostJsonAsync("/lanronor/screenshots/delete", new { id });

            Assert.True((bool)deleted["fileDeleted"]);
            Assert.True((bool)deleted["metadataRemoved"]);
            // The pattern id + ".*" matches the id under any extension, proving both images went.
            Assert.Empty(Directory.GetFiles(UserDataStorage.ScreenshotsFolder, id + ".*"));
            // This is the same cache path SaveScreenshot registers for cleanup; the earlier render
            // is what created it.
            Assert.False(File.Exists(Path.Combine(UserDataStorage.ScreenshotsFolder, ".thumb-cache", id + ".jpg")));
            Assert.Null(JObject.Parse(File.ReadAllText(ScreenshotMetadataPath))[id]);
            Assert.Null((await _c.GetJsonAsync("/lanronor/screenshots/get"))["items"][id]);
            // The catalogue, the metadata file and the render route must all agree the shot is
            // gone.
            Assert.Equal(HttpStatusCode.NotFound, (await _c.GetBytesAsync("/lanronor/screenshots/render?id=" + id)).Status);
        }

        /// <summary>
        /// A bare '..' is refused as malformed before any lookup. A well-formed id with no file
        /// behind it is simply not found.
        /// </summary>
        [Theory]
        [InlineData("/lanronor/screenshots/render?id=..", HttpStatusCode.BadRequest)]
        [InlineData("/lanronor/screenshots/render?id=no-such-shot", HttpStatusCode.NotFound)]
        public async Task Screenshot_ids_that_name_nothing_in_the_folder_are_refused(string path, HttpStatusCode expected)
        {
            Assert.Equal(expected, (await _c.GetBytesAsync(path)).Status);
        }

        /// <summary>
        /// The third case only requires a 400 with some error: Assert.Contains with an empty
        /// expected string passes for any text.
        /// </summary>
        [Theory]
        [InlineData("save", "{\"id\":\"shot1\",\"dataUrl\":\"data:image/gif;base64,R0lGODlhAQABAAAAACw=\"}", "PNG or JPEG")]
        [InlineData("save", "{\"id\":\"../shot1\",\"dataUrl\":\"data:image/png;base64,AAAA\"}", "Invalid screenshot id")]
        [InlineData("save", "{\"id\":\"shot1\",\"dataUrl\":\"data:image/png;base64,aGVsbG8=\"}", "")]
        [InlineData("delete", "{\"id\":\"shot1.jpg\"}", "Invalid screenshot id")]
        [InlineData("share", "{\"id\":\"shot1\"}", "Premium Apps is required")]
        public async Task Screenshot_edits_deletes_and_shares_that_cannot_be_done_are_answered_400(string route, string body, string error)
        {
            // Counted first so each case can prove nothing was written or removed. metadata.json
            // sits in the same folder and is counted too.
            int before = Directory.GetFiles(UserDataStorage.ScreenshotsFolder).Length;

            var (status, text) = await _c.PostAsync("/lanronor/screenshots/" + route, body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains(error, (string)JObject.Parse(text)["error"]);
            Assert.Equal(before, Directory.GetFiles(UserDataStorage.ScreenshotsFolder).Length);
        }

        [Fact]
        public async Task Taking_a_screenshot_without_the_simulator_window_answers_503()
        {
            // The tests run without the simulator, so the capture must fail. The count check shows
            // the failure leaves no partial image behind.
            int before = Directory.GetFiles(UserDataStorage.ScreenshotsFolder).Length;

            var (status, body) = await _c.GetAsync("/lanronor/screenshots/take");

            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal("screenshot_capture_failed", (string)JObject.Parse(body)["error"]);
            Assert.Equal(before, Directory.GetFiles(UserDataStorage.ScreenshotsFolder).Length);
        }

        [Fact]
        public async Task A_truncated_metadata_file_fails_the_catalogue_until_it_is_mended()
        {
            string id = SaveScreenshot(Jpeg(32, 32), ".jpg");
            WriteScreenshotMetadata(id, new JObject { ["Aircraft"] = "DA62" });
            string whole = File.ReadAllText(ScreenshotMetadataPath);
            // Cutting off the last three characters leaves text that no longer parses as JSON.
            File.WriteAllText(ScreenshotMetadataPath, whole.Substring(0, whole.Length - 3));

            // A broken metadata file makes the catalogue answer 503 rather than a list, so the
            // failure is not mistaken for having no screenshots.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _c.GetBytesAsync("/lanronor/screenshots/get")).Status);

            // Rewriting the whole text is enough for the next read to succeed, which shows the
            // parse failure was not remembered between requests.
            File.WriteAllText(ScreenshotMetadataPath, whole);
            Assert.Equal("DA62", (string)(await _c.GetJsonAsync("/lanronor/screenshots/get"))["items"][id]["Aircraft"]);
        }

        // ── Manuals, documents and images ─────────────────────────────────────────────────

        [Fact]
        public async Task Documents_are_uploaded_listed_rendered_renamed_moved_and_deleted()
        {
            // A unique top-level folder, already registered for deletion, so the listing
            // assertions see only this test's items.
            string top = ManualTopFolder();
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%test document\n");

            // An empty parent path creates the folder at the root of the library.
            var folder = await _c.PostJsonAsync("/lanronor/manuals/createfolder", new { parentFolderPath = "", folderName = top });
            Assert.Equal(top, (string)folder["createdPath"]);
            // The upload creates the missing A320 folder and drops the directory part of the file
            // name, so docs/FCOM.pdf is saved as FCOM.pdf.
            var uploaded = await _c.PostJsonAsync("/lanronor/manuals/upload", new { folderPath = top + "/A320", fileName = "docs/FCOM.pdf", fileBase64 = Convert.ToBase64String(pdf) });
            Assert.Equal(top + "/A320/FCOM.pdf", (string)uploaded["savedPath"]);
            // Uploading the same name again does not overwrite the file; it is numbered instead,
            // so FCOM.pdf becomes FCOM (2).pdf.
            var again = await _c.PostJsonAsync("/lanronor/manuals/upload", new { folderPath = top + "/A320", fileName = "FCOM.pdf", fileBase64 = Convert.ToBase64String(pdf) });
            Assert.Equal(top + "/A320/FCOM (2).pdf", (string)again["savedPath"]);
            await _c.PostJsonAsync("/lanronor/manuals/upload", new { folderPath = top, fileName = "Notes.html", fileBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>notes</p>")) });

            var listed = await ManualFolderAsync(top);
            var children = (JArray)listed["children"];
            // The folder comes before the HTML note. Inside A320 the numbered copy is listed
            // before the original.
            Assert.Equal(new[] { "folder", "html" }, children.Select(c => (string)c["type"]));
            Assert.Equal(new[] { "FCOM (2).pdf", "FCOM.pdf" }, children[0]["children"].Select(c => (string)c["name"]));
            // Index 1 is FCOM.pdf; a size equal to the upload's length shows the bytes were stored
            // as sent.
            Assert.Equal(pdf.Length, (long)children[0]["children"][1]["sizeBytes"]);

            // The raw HttpClient (relative address, no leading slash) is used so the Content-Type
            // header can be checked. The path is escaped because it holds slashes and spaces.
            using (var rendered = await _c.Http.GetAsync("lanronor/manuals/render?path=" + Uri.EscapeDataString(top + "/A320/FCOM.pdf")))
            {
                Assert.Equal(HttpStatusCode.OK, rendered.StatusCode);
                Assert.Equal("application/pdf", rendered.Content.Headers.ContentType.MediaType);
                Assert.Equal(pdf, await rendered.Content.ReadAsByteArrayAsync());
            }

            // A new name without an extension keeps the document's own.
            await _c.PostJsonAsync("/lanronor/manuals/rename", new { relativePath = top + "/A320/FCOM (2).pdf", itemType = "pdf", newName = "QRH" });
            // The move is watched on the console as well, so a handler that answered and then
            // still logged an error would fail here.
            Assert.DoesNotContain("Error handling request", await ConnectorConsole.DuringAsync(() =>
                _c.PostJsonAsync("/lanronor/manuals/move", new { relativePath = top + "/A320/QRH.pdf", targetFolderPath = top, itemType = "pdf" })));
            // Renaming the folder carries its remaining FCOM.pdf along with it.
            await _c.PostJsonAsync("/lanronor/manuals/rename", new { relativePath = top + "/A320", itemType = "folder", newName = "A321" });
            await _c.PostJsonAsync("/lanronor/manuals/delete", new { relativePath = top + "/Notes.html", itemType = "html" });

            listed = await ManualFolderAsync(top);
            // After the rename, move and delete, the top folder holds exactly the renamed folder
            // and QRH.pdf, with the folder first.
            Assert.Equal(new[] { top + "/A321", top + "/QRH.pdf" }, listed["children"].Select(c => (string)c["relativePath"]));
            Assert.Equal(top + "/A321/FCOM.pdf", (string)listed["children"][0]["children"].Single()["relativePath"]);

            // Deleting a folder item removes the folder together with everything still inside it.
            await _c.PostJsonAsync("/lanronor/manuals/delete", new { relativePath = top, itemType = "folder" });
            Assert.False(Directory.Exists(Path.Combine(UserDataStorage.ManualsFolder, top)));
        }

        /// <summary>
        /// Each case must be refused with the given status before touching the disk. Paths that
        /// leave the library answer 403, a missing parent 404, and malformed names, types or
        /// contents 400.
        /// </summary>
        [Theory]
        [InlineData("upload", "{\"folderPath\":\"\",\"fileName\":\"setup.exe\",\"fileBase64\":\"TVo=\"}", HttpStatusCode.BadRequest)]
        [InlineData("upload", "{\"folderPath\":\"\",\"fileName\":\"fake.pdf\",\"fileBase64\":\"aGVsbG8=\"}", HttpStatusCode.BadRequest)]
        [InlineData("upload", "{\"folderPath\":\"\",\"fileName\":\"bad.pdf\",\"fileBase64\":\"%%%\"}", HttpStatusCode.BadRequest)]
        [InlineData("upload", "{\"folderPath\":\"../..\",\"fileName\":\"x.pdf\",\"fileBase64\":\"JVBERg==\"}", HttpStatusCode.Forbidden)]
        [InlineData("createfolder", "{\"parentFolderPath\":\"no-such-parent\",\"folderName\":\"x\"}", HttpStatusCode.NotFound)]
        [InlineData("createfolder", "{\"parentFolderPath\":\"\",\"folderName\":\"..\"}", HttpStatusCode.BadRequest)]
        [InlineData("rename", "{\"relativePath\":\"../scratchpad.json\",\"itemType\":\"pdf\",\"newName\":\"x\"}", HttpStatusCode.Forbidden)]
        [InlineData("rename", "{\"relativePath\":\"no-such.pdf\",\"itemType\":\"pdf\",\"newName\":\"x\"}", HttpStatusCode.NotFound)]
        [InlineData("move", "{\"relativePath\":\"some-folder\",\"targetFolderPath\":\"\",\"itemType\":\"folder\"}", HttpStatusCode.BadRequest)]
        [InlineData("delete", "{\"relativePath\":\".\",\"itemType\":\"folder\"}", HttpStatusCode.BadRequest)]
        [InlineData("delete", "{\"relativePath\":\"../Settings.json\",\"itemType\":\"pdf\"}", HttpStatusCode.Forbidden)]
        // A sibling folder whose name begins with the library's is outside it too.
        [InlineData("upload", "{\"folderPath\":\"../ManualsX\",\"fileName\":\"x.pdf\",\"fileBase64\":\"JVBERg==\"}", HttpStatusCode.Forbidden)]
        [InlineData("createfolder", "{\"parentFolderPath\":\"../ManualsX\",\"folderName\":\"x\"}", HttpStatusCode.Forbidden)]
        [InlineData("rename", "{\"relativePath\":\"../ManualsX/x.pdf\",\"itemType\":\"pdf\",\"newName\":\"y\"}", HttpStatusCode.Forbidden)]
        [InlineData("move", "{\"relativePath\":\"x.pdf\",\"targetFolderPath\":\"../ManualsX\",\"itemType\":\"pdf\"}", HttpStatusCode.Forbidden)]
        [InlineData("delete", "{\"relativePath\":\"../ManualsX/x.pdf\",\"itemType\":\"pdf\"}", HttpStatusCode.Forbidden)]
        public async Task Library_changes_outside_the_rules_are_refused_and_change_nothing(string route, string body, HttpStatusCode expected)
        {
            // The library folder must exist for the listing. Listing every entry at every depth
            // before and after proves nothing was created, renamed or removed anywhere in it.
            Directory.CreateDirectory(UserDataStorage.ManualsFolder);
            var before = Directory.GetFileSystemEntries(UserDataStorage.ManualsFolder, "*", SearchOption.AllDirectories);

            var (status, _) = await _c.PostAsync("/lanronor/manuals/" + route, body);

            Assert.Equal(expected, status);
            Assert.Equal(before, Directory.GetFileSystemEntries(UserDataStorage.ManualsFolder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task Renames_and_moves_never_overwrite_an_existing_item()
        {
            string top = ManualTopFolder();
            string root = Path.Combine(UserDataStorage.ManualsFolder, top);
            // The layout is built so that each request below would land on an existing a.pdf or
            // b.pdf, or change a PDF into an HTML name.
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "a.pdf"), "%PDF-a");
            File.WriteAllText(Path.Combine(root, "b.pdf"), "%PDF-b");
            File.WriteAllText(Path.Combine(root, "sub", "a.pdf"), "%PDF-sub");

            var rename = await _c.PostAsync("/lanronor/manuals/rename", new { relativePath = top + "/a.pdf", itemType = "pdf", newName = "b.pdf" });
            var move = await _c.PostAsync("/lanronor/manuals/move", new { relativePath = top + "/a.pdf", targetFolderPath = top + "/sub", itemType = "pdf" });
            var wrongType = await _c.PostAsync("/lanronor/manuals/rename", new { relativePath = top + "/a.pdf", itemType = "pdf", newName = "a.html" });

            // Name clashes answer 409 Conflict. Renaming a PDF to an .html name is a 400, since
            // the new extension no longer matches itemType.
            Assert.Equal(HttpStatusCode.Conflict, rename.Status);
            Assert.Equal(HttpStatusCode.Conflict, move.Status);
            Assert.Equal(HttpStatusCode.BadRequest, wrongType.Status);
            // The contents show that no file was replaced by another, whichever way the requests
            // were refused.
            Assert.Equal("%PDF-a", File.ReadAllText(Path.Combine(root, "a.pdf")));
            Assert.Equal("%PDF-b", File.ReadAllText(Path.Combine(root, "b.pdf")));
            Assert.Equal("%PDF-sub", File.ReadAllText(Path.Combine(root, "sub", "a.pdf")));
        }

        [Theory]
        [InlineData("../Settings.json", HttpStatusCode.Forbidden)]
        [InlineData("missing.pdf", HttpStatusCode.NotFound)]
        [InlineData("", HttpStatusCode.BadRequest)]
        public async Task Rendering_serves_only_documents_inside_the_library(string path, HttpStatusCode expected)
        {
            // Escaping keeps '../' and the empty value intact inside the query string. An empty
            // path is refused as a bad request, not treated as missing.
            var (status, _) = await _c.GetAsync("/lanronor/manuals/render?path=" + Uri.EscapeDataString(path));
            Assert.Equal(expected, status);
        }

        [Fact]
        public async Task An_uploaded_background_image_is_kept_as_the_custom_background()
        {
            byte[] png = Png(40, 20);
            // Raw bytes with the name in a header. The name is percent-encoded and is stored
            // decoded as "my bg.png". The declared type is application/octet-stream, so the
            // reported image/png comes from the bytes.
            var raw = await _c.PostBytesAsync("/lanronor/image/upload", png, "application/octet-stream", ("X-LANRONOR-File-Name", "my%20bg.png"));
            Assert.Equal(HttpStatusCode.OK, raw.Status);
            Assert.Equal("image/png", (string)JObject.Parse(raw.Body)["mimeType"]);

            var background = await _c.GetJsonAsync("/lanronor/image/get");
            Assert.Equal("custom", (string)background["backgroundImg"]);
            Assert.Equal("my bg.png", (string)background["fileName"]);
            // The data URL rebuilds the uploaded bytes exactly.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), (string)background["dataUrl"]);

            // A form upload from the picker replaces it; the type comes from the bytes.
            byte[] jpeg = Jpeg(20, 20);
            // A multipart form with a kind field, as the picker sends. The file part is named .png
            // but holds a JPEG, so the stored image/jpeg shows the bytes decide the type, not the
            // name.
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent("custom"), "kind");
                form.Add(new ByteArrayContent(jpeg), "file", "photo.png");
                using var response = await _c.Http.PostAsync("lanronor/image/upload", form);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            background = await _c.GetJsonAsync("/lanronor/image/get");
            Assert.Equal("photo.png", (string)background["fileName"]);
            Assert.Equal("image/jpeg", (string)background["mimeType"]);
            Assert.Equal(Convert.ToBase64String(jpeg), (string)background["base64"]);
        }

        [Theory]
        [InlineData("", "missing_image_data")]
        [InlineData("plain text, not an image", "unsupported_image_type")]
        public async Task An_upload_that_is_not_an_image_keeps_the_saved_background(string body, string error)
        {
            // A valid background is saved first so there is a stored file whose text must survive
            // the refused upload unchanged.
            await _c.PostBytesAsync("/lanronor/image/upload", Png(8, 8), "application/octet-stream");
            string saved = File.ReadAllText(UserDataStorage.CustomBackgroundJsonPath);

            // An empty body gives missing_image_data; text that is not an image gives
            // unsupported_image_type.
            var (status, text) = await _c.PostBytesAsync("/lanronor/image/upload", Encoding.UTF8.GetBytes(body), "application/octet-stream");

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.Equal(saved, File.ReadAllText(UserDataStorage.CustomBackgroundJsonPath));
        }

        // ── Scratchpad ──────────────────────────────────────────────────────────────────────

        [Fact]
        public async Task A_saved_pad_is_served_with_a_new_revision_until_the_reader_has_it()
        {
            string image = "data:image/png;base64," + Convert.ToBase64String(Png(12, 8));
            // The id " Main " is stored as "main", so ids are trimmed and lowercased.
            var first = await _c.PostJsonAsync("/lanronor/scratchpad", new { padId = " Main ", imageDataUrl = image, width = 1200, height = 800 });
            long revision = (long)first["padRevision"];
            Assert.Equal("main", (string)first["padId"]);
            // The saving client already has the pad it sent.
            Assert.False((bool)first["changed"]);

            // The since value is the last revision the reader holds. Asking with revision - 1
            // returns the pad with its revision; asking with the revision itself returns nothing
            // and changed false.
            var read = await _c.GetJsonAsync("/lanronor/scratchpad?since=" + (revision - 1));
            Assert.True((bool)read["changed"]);
            Assert.Equal(image, (string)read["pads"]["main"]["imageDataUrl"]);
            Assert.Equal(1200, (int)read["pads"]["main"]["width"]);
            Assert.Equal(revision, (long)read["pads"]["main"]["revision"]);
            var current = await _c.GetJsonAsync("/lanronor/scratchpad?since=" + revision);
            Assert.False((bool)current["changed"]);
            Assert.Empty((JObject)current["pads"]);

            // The saver passes the revision it holds as knownRevision, and the save moves the pad
            // one revision on, for example from 5 to 6. An empty imageDataUrl is accepted and
            // clears the image.
            var second = await _c.PostJsonAsync("/lanronor/scratchpad", new { padId = "main", imageDataUrl = "", width = 10, height = 10, knownRevision = revision });
            Assert.Equal(revision + 1, (long)second["padRevision"]);
            // A reader holding the old revision now gets the pad again, with an empty image.
            Assert.Equal("", (string)(await _c.GetJsonAsync("/lanronor/scratchpad?since=" + revision))["pads"]["main"]["imageDataUrl"]);
        }

        [Theory]
        [InlineData("{\"padId\":\"notes\",\"imageDataUrl\":\"\",\"width\":10,\"height\":10}", HttpStatusCode.BadRequest, "invalid_scratchpad_pad")]
        [InlineData("{\"padId\":\"main\",\"imageDataUrl\":\"data:image/jpeg;base64,AAAA\",\"width\":10,\"height\":10}", HttpStatusCode.BadRequest, "invalid_scratchpad_image")]
        [InlineData("{\"padId\":\"main\",\"imageDataUrl\":\"data:image/png;base64,%%%\",\"width\":10,\"height\":10}", HttpStatusCode.BadRequest, "invalid_scratchpad_image")]
        [InlineData("{\"padId\":", HttpStatusCode.BadRequest, "invalid_json")]
        public async Task A_pad_save_that_is_refused_leaves_the_stored_pad_as_it_was(string body, HttpStatusCode expected, string error)
        {
            // A pad is saved first so the state file exists and its text can be compared after the
            // refused save.
            await _c.PostJsonAsync("/lanronor/scratchpad", new { padId = "main", imageDataUrl = "", width = 5, height = 5 });
            string before = File.ReadAllText(UserDataStorage.ScratchpadStatePath);

            // Covered cases: an unknown pad id, a JPEG data URL, base64 that does not decode, and
            // a body cut off mid-JSON. Each must be refused without touching the stored state.
            var (status, text) = await _c.PostAsync("/lanronor/scratchpad", body);

            Assert.Equal(expected, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.Equal(before, File.ReadAllText(UserDataStorage.ScratchpadStatePath));
        }

        [Fact]
        public async Task A_pad_image_over_ten_megabytes_is_refused_as_too_large()
        {
            // The decoded image is 10,485,763 bytes and its base64 text is 13,981,020 characters.
            // Both are over ten megabytes, so the test does not depend on which one the connector
            // measures.
            string image = "data:image/png;base64," + Convert.ToBase64String(new byte[10 * 1024 * 1024 + 3]);
            var (status, text) = await _c.PostAsync("/lanronor/scratchpad", new { padId = "main", imageDataUrl = image, width = 10, height = 10 });
            // The numeric cast gives status 413, the request-too-large code.
            Assert.Equal((HttpStatusCode)413, status);
            Assert.Equal("scratchpad_image_too_large", (string)JObject.Parse(text)["error"]);
        }

        [Fact]
        public async Task The_pad_survives_a_restart_within_thirty_minutes_of_closing_and_not_after()
        {
            // A width of 7 marks this pad so it can be recognised after the simulated restart.
            await _c.PostJsonAsync("/lanronor/scratchpad", new { padId = "main", imageDataUrl = "", width = 7, height = 7 });

            // Closing the connector stamps the expiry; a start inside the window keeps the pad and
            // clears the stamp.
            WebServer.MarkScratchpadSessionClosed();
            var closed = JObject.Parse(File.ReadAllText(UserDataStorage.ScratchpadStatePath));
            var expires = (DateTime)closed["ExpiresUtc"];
            // The expiry should be about thirty minutes after closing; the 29 to 31 minute range
            // allows for time spent between the stamp and this check.
            Assert.InRange(expires, DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(31));
            WebServer.InitialiseScratchpadSession();
            Assert.Equal(7, (int)(await _c.GetJsonAsync("/lanronor/scratchpad"))["pads"]["main"]["width"]);
            // After a start inside the window the stamp must be gone. A missing key and a JSON
            // null both count, which is why the ?. falls back to Null.
            Assert.Equal(JTokenType.Null, JObject.Parse(File.ReadAllText(UserDataStorage.ScratchpadStatePath))["ExpiresUtc"]?.Type ?? JTokenType.Null);

            // A start after the window starts with an empty pad.
            closed["ExpiresUtc"] = DateTime.UtcNow.AddSeconds(-1);
            // Writing a stamp one second in the past simulates a restart after the window without
            // waiting thirty minutes.
            File.WriteAllText(UserDataStorage.ScratchpadStatePath, closed.ToString());
            WebServer.InitialiseScratchpadSession();
            var after = await _c.GetJsonAsync("/lanronor/scratchpad");
            Assert.Empty((JObject)after["pads"]);
            // The revision counter starts again from 0 along with the emptied pads.
            Assert.Equal(0, (long)after["revision"]);
        }

        // ── Aircraft photos, airline logos and backgrounds ──────────────────────────────────

        [Fact]
        public async Task An_aircraft_photo_is_looked_up_once_and_then_served_from_the_cache()
        {
            // A random registration of the form G-T plus four hex characters, so no cached answer
            // from an earlier test or run can reply.
            string registration = "G-T" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant();
            // The hosted files are keyed by the registration without its hyphen, which is also the
            // regNo the connector reports.
            string normalised = registration.Replace("-", "");
            using var input = _c.PutHosted(("aircraft-images/" + normalised + ".jpg", Jpeg(16, 9)),
                ("aircraft-images/" + normalised + ".txt", Encoding.UTF8.GetBytes("A. Spotter")));
            string photo = Path.Combine(_c.HostedData, "aircraft-images", normalised + ".jpg");

            // The query is lowercased and starts with a space, yet regNo comes back as the
            // normalised form, so the connector trims, uppercases and removes the hyphen before
            // looking up.
            var found = await _c.GetJsonAsync("/lanronor/aircraft/image?registration=" + Uri.EscapeDataString(" " + registration.ToLowerInvariant()));
            // Gone from the service, the photo still comes from the connector's cache.
            File.Delete(photo);
            var again = await _c.GetJsonAsync("/lanronor/aircraft/image?registration=" + normalised);

            Assert.True((bool)found["success"]);
            Assert.Equal(normalised, (string)found["regNo"]);
            Assert.Equal("https://t.plnspttrs.net/" + normalised + ".jpg", (string)found["image_src"]);
            Assert.Equal("A. Spotter", (string)found["photographer"]);
            // An identical answer after the photo was deleted from the service shows the second
            // reply came from the cache.
            Assert.Equal(found.ToString(), again.ToString());
        }

        /// <summary>
        /// Covered cases: an image address on a foreign host, a reply that is not JSON, and a
        /// server error. With nothing cached, each ends in 502.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.OK, "{\"success\":true,\"image_src\":\"https://evil.example/planespotters.net/x.jpg\"}")]
        [InlineData(HttpStatusCode.OK, "not json")]
        [InlineData(HttpStatusCode.InternalServerError, "{\"success\":true,\"image_src\":\"https://t.plnspttrs.net/x.jpg\"}")]
        public async Task A_photo_lookup_with_no_usable_answer_and_nothing_cached_answers_502(HttpStatusCode upstream, string reply)
        {
            // A random registration of N plus six hex characters, so nothing is cached for it.
            string registration = "N" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            // UpstreamReplay answers the connector's requests through the named client with this
            // fixed reply, so the service's failures can be staged.
            using var photos = new UpstreamReplay("_aircraftImageHttpClient", request => UpstreamReplay.Text(upstream, reply, "application/json"));

            var (status, body) = await _c.GetAsync("/lanronor/aircraft/image?registration=" + registration);

            Assert.Equal(HttpStatusCode.BadGateway, status);
            Assert.Equal("aircraft_image_service_unavailable", (string)JObject.Parse(body)["error"]);
            // The foreign image address from the reply must not be passed on in the error body.
            Assert.DoesNotContain("evil", body);
        }

        [Fact]
        public async Task A_photo_lookup_for_an_invalid_registration_never_reaches_the_service()
        {
            // The replay would answer 200, so the refusal can only come from validating the
            // registration itself.
            using var photos = new UpstreamReplay("_aircraftImageHttpClient", request => UpstreamReplay.Text(HttpStatusCode.OK, "{}", "application/json"));
            var (status, body) = await _c.GetAsync("/lanronor/aircraft/image?registration=" + Uri.EscapeDataString("G/ABCD"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("invalid_registration", (string)JObject.Parse(body)["error"]);
            // No request was sent at all, so the check on the '/' happens before any call to the
            // service.
            Assert.Empty(photos.Sent);
        }

        [Theory]
        [InlineData("image/png")]
        [InlineData("image/svg+xml")]
        public async Task A_found_airline_logo_gets_a_silver_variant_and_is_cached(string mimeType)
        {
            // A random three-character ICAO code, so the logo cache starts empty for it.
            string icao = "Q" + Guid.NewGuid().ToString("N").Substring(0, 2).ToUpperInvariant();
            byte[] logo = mimeType == "image/png"
                ? Png(200, 50)
                : Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"50\"><rect x=\"10\" y=\"10\" width=\"180\" height=\"30\" fill=\"#c00\"/></svg>");
            string name = "airline-logos/" + icao + (mimeType == "image/png" ? ".png" : ".svg");
            using var input = _c.PutHosted((name, logo));
            string file = Path.Combine(_c.HostedData, name);

            // Looked up in lowercase and later in uppercase; both must give the same answer, from
            // the service first and from the cache after the file is deleted.
            var found = await _c.GetJsonAsync("/lanronor/airlines/logo?icao=" + icao.ToLowerInvariant());
            File.Delete(file);
            var again = await _c.GetJsonAsync("/lanronor/airlines/logo?icao=" + icao);

            // The original logo is returned byte for byte, and the silver variant is a PNG whether
            // the source was a PNG or an SVG.
            Assert.Equal(Convert.ToBase64String(logo), (string)found["base64"]);
            Assert.Equal("image/png", (string)found["silverMimeType"]);
            using (var silver = new Bitmap(new MemoryStream(Convert.FromBase64String((string)found["silverBase64"]))))
            {
                // The silver variant has this size for both the PNG and the SVG source.
                Assert.Equal(new Size(420, 104), silver.Size);
                // The corner stays transparent; the logo's middle is silver (grey, R = G = B nearly).
                Assert.Equal(0, silver.GetPixel(0, 0).A);
                // The centre pixel must be opaque and nearly grey, whatever the source colour
                // there.
                var middle = silver.GetPixel(210, 52);
                Assert.Equal(255, middle.A);
                // Red and blue within 20 of each other is the test's measure of grey.
                Assert.InRange(Math.Abs(middle.R - middle.B), 0, 20);
            }
            Assert.Equal(found.ToString(), again.ToString());
        }

        [Theory]
        [InlineData("{\"success\":false,\"error\":\"quota\"}")]
        [InlineData("<html>maintenance</html>")]
        public async Task A_logo_lookup_the_service_did_not_answer_successfully_answers_502(string reply)
        {
            // A random Z-prefixed code, so the service is really asked instead of the cache.
            string icao = "Z" + Guid.NewGuid().ToString("N").Substring(0, 2).ToUpperInvariant();
            using var logos = new UpstreamReplay("_airlineLogoHttpClient", request => UpstreamReplay.Text(HttpStatusCode.OK, reply, "application/json"));

            var (status, body) = await _c.GetAsync("/lanronor/airlines/logo?icao=" + icao);

            Assert.Equal(HttpStatusCode.BadGateway, status);
            Assert.Equal("airline_logo_service_unavailable", (string)JObject.Parse(body)["error"]);
            // A two-character code is refused without calling the service.
            var (invalid, _) = await _c.GetAsync("/lanronor/airlines/logo?icao=AB");
            Assert.Equal(HttpStatusCode.BadRequest, invalid);
            // Exactly one request was sent, the first lookup's, so the invalid code never went out
            // and the failed lookup was not retried.
            Assert.Single(logos.Sent);
        }

        [Fact]
        public async Task The_background_state_follows_the_profiles_chosen_preset()
        {
            // The preset must exist in the web root before it can be prepared and reported ready.
            ShipPreset("klm.jpg", Jpeg(16, 9));

            // A path that is not a preset gives no preset, keeps the path as manual and is ready
            // at once.
            var custom = await SelectBackgroundAsync("/img/custom-upload.jpg");
            Assert.Null((string)custom["preset"]);
            Assert.Equal("/img/custom-upload.jpg", (string)custom["manual"]);
            Assert.True((bool)custom["ready"]);

            // A legacy address of a preset is read as that preset, which is prepared from the
            // web root before it is reported ready.
            var preset = await SelectBackgroundAsync("https://assets-one.example/bgs/klm.jpg");
            // The legacy address is read as the preset named after its file, and manual is
            // rewritten to the preset's web-root path.
            Assert.Equal("klm", (string)preset["preset"]);
            Assert.Equal("/img/bgs/klm.jpg", (string)preset["manual"]);
            Assert.True((bool)preset["ready"]);
            // Changing the choice moves the background state on by exactly one revision.
            Assert.Equal((long)custom["revision"] + 1, (long)preset["revision"]);
            Assert.Equal(ConnectorFixture.UserId, (string)preset["userId"]);
        }

        [Fact]
        public async Task A_preset_whose_image_is_not_a_jpeg_is_never_reported_ready()
        {
            // A PNG saved under a .jpg name, so the file exists but its content is refused as a
            // preset image.
            ShipPreset("delta.jpg", Png(16, 9));

            var state = await SelectBackgroundAsync("/img/bgs/delta.jpg", expectReady: false);

            Assert.Equal("delta", (string)state["preset"]);
            Assert.False((bool)state["ready"]);
        }

        // ── helpers ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Stores a background choice in the signed-in profile as the settings page does, then
        /// reads the background state until its preparation has settled.
        /// </summary>
        private async Task<JObject> SelectBackgroundAsync(string backgroundImg, bool expectReady = true)
        {
            // The current settings are read first so the store keeps every other key already in
            // them.
            var settings = ConnectorFiles.ReadSettings();
            // The pattern both tests and binds root, so a missing or non-object root is replaced
            // and the next line still has an object to write into.
            if (settings["root"] is not JObject root) settings["root"] = root = new JObject();
            root["loggedInUserID"] = ConnectorFixture.UserId;
            // Replaces the user's whole profile entry with one holding only index.backgroundImg.
            settings[ConnectorFixture.UserId] = new JObject { ["index"] = new JObject { ["backgroundImg"] = backgroundImg } };
            var (status, _) = await _c.PostAsync("/lanronor/settings/store", settings);
            Assert.Equal(HttpStatusCode.OK, status);

            JObject state = null;
            // Preparation can finish after the store replies, so the state is polled every 100 ms
            // for up to ten seconds until manual matches the normalised address and ready has the
            // expected value.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            do
            {
                state = await _c.GetJsonAsync("/lanronor/backgrounds/state");
                if ((string)state["manual"] == AirlineBackgroundSelection.NormaliseManual(backgroundImg) && (bool)state["ready"] == expectReady)
                    break;
                await Task.Delay(100);
            }
            while (DateTime.UtcNow < deadline);
            // When ready is expected to stay false, the loop can stop before preparation has run.
            // Waiting another 500 ms gives a late ready a chance to appear, so the false the
            // caller checks means something.
            if (!expectReady) await Task.Delay(500);
            // A fresh read is returned even when the deadline passed, so the caller's assertions
            // report what the state actually was.
            return await _c.GetJsonAsync("/lanronor/backgrounds/state");
        }

        /// <summary>
        /// Puts a background preset image into the web root's img/bgs folder, where the program
        /// ships its presets; it goes again after the test, with the folders it needed.
        /// </summary>
        private void ShipPreset(string fileName, byte[] image)
        {
            // The presets folder under the web root, below the test run's base directory.
            string bgs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebServer.WebRootFolder, "img", "bgs");
            string missing = null;
            // Walks up to the highest missing ancestor. If only img existed, the loop stops with
            // missing set to the bgs folder, and deleting that removes the new file as well.
            for (var dir = new DirectoryInfo(bgs); dir != null && !dir.Exists; dir = dir.Parent)
                missing = dir.FullName;
            Directory.CreateDirectory(bgs);
            File.WriteAllBytes(Path.Combine(bgs, fileName), image);
            // When no folder had to be created, only the preset file is registered.
            _files.DeleteOnDispose(missing ?? Path.Combine(bgs, fileName));
        }

        private string SaveScreenshot(byte[] bytes, string extension)
        {
            // A random id of test_ plus twelve hex characters, so shots never clash with one
            // another or with real ones.
            string id = "test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string path = Path.Combine(UserDataStorage.ScreenshotsFolder, id + extension);
            File.WriteAllBytes(path, bytes);
            // Whole seconds: Mono stamps the thumbnail cache with microseconds only, while the
            // connector's own file system (NTFS) keeps every tick it compares.
            var now = DateTime.UtcNow;
            // Subtracting the remainder drops the fraction of a second: 12:00:00.4567 becomes
            // 12:00:00.
            File.SetLastWriteTimeUtc(path, new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc));
            _files.DeleteOnDispose(path);
            // The thumbnail the connector may make for this id is registered too, since the cache
            // lives outside the id's own files.
            _files.DeleteOnDispose(Path.Combine(UserDataStorage.ScreenshotsFolder, ".thumb-cache", id + ".jpg"));
            return id;
        }

        /// <summary>
        /// Read, modify and write back, so entries for other ids stay in place and a repeated id is
        /// overwritten.
        /// </summary>
        private static void WriteScreenshotMetadata(string id, JObject entry)
        {
            // The first write creates the file when no metadata exists yet.
            var metadata = File.Exists(ScreenshotMetadataPath) ? JObject.Parse(File.ReadAllText(ScreenshotMetadataPath)) : new JObject();
            metadata[id] = entry;
            File.WriteAllText(ScreenshotMetadataPath, metadata.ToString());
        }

        private string ManualTopFolder()
        {
            // A random t- folder name, registered for deletion whether or not the test ends up
            // creating it.
            string top = "t-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _files.DeleteOnDispose(Path.Combine(UserDataStorage.ManualsFolder, top));
            return top;
        }

        /// <summary>
        /// Single requires exactly one top-level item with that path, so a missing or duplicated
        /// folder fails the test here.
        /// </summary>
        private async Task<JObject> ManualFolderAsync(string top)
        {
            var library = await _c.GetJsonAsync("/lanronor/manuals/get");
            Assert.True((bool)library["ok"]);
            return (JObject)library["items"].Single(item => (string)item["relativePath"] == top);
        }

        internal static byte[] Jpeg(int width, int height) => Image(width, height, ImageFormat.Jpeg);

        internal static byte[] Png(int width, int height) => Image(width, height, ImageFormat.Png);

        /// <summary>
        /// An orange top-left quarter on a steel-blue background keeps the image from being one
        /// uniform colour. Integer division truncates odd sizes: for a height of 17 the quarter is
        /// 8 pixels tall.
        /// </summary>
        private static byte[] Image(int width, int height, ImageFormat format)
        {
            using var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.SteelBlue);
                g.FillRectangle(Brushes.Orange, 0, 0, width / 2, height / 2);
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, format);
            // Encoded bytes in the requested format, ready to be written to disk, sent in a
            // request or compared with an answer.
            return stream.ToArray();
        }
    }
}
