/*
 * Exercises the form-designer controller against a fresh TestDb. Form seeds two controls and one
 * form whose header points at control 1 and whose two bodies point at controls 1 and 2. The tests
 * then read forms back, add and update headers and bodies one at a time, re-save a form that has
 * been round-tripped through JSON, and finally edit and delete a form. Results are checked by
 * unwrapping the OK content of an action or by querying the tables directly with SQLite string
 * aggregation. db.NewRequest is called between the steps of each test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Results;
using BRASALIX.Models.EntityModel;
using BriveVex.Controllers;
using BriveVex.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriveVex.Tests
{
    public class FormDesignerTests
    {
        /// <summary>
        /// Unwraps the negotiated OK result by casting. If the action returned anything else, such
        /// as NotFound or BadRequest, the cast throws InvalidCastException instead of failing an
        /// assertion.
        /// </summary>
        static T Content<T>(IHttpActionResult r) => ((OkNegotiatedContentResult<T>)r).Content;

        /// <summary>
        /// Two controls and a form saved as one header with the bodies "Name" and one without text.
        /// </summary>
        static TestDb Form(FormDesignerController c)
        {
            var db = new TestDb();
            // Two empty control saves produce control ids 1 and 2, and the header and bodies below
            // refer to these ids by ControlId.
            c.SaveFormControls(new FormControls()).Wait();
            c.SaveFormControls(new FormControls()).Wait();
            // Saves the header and both bodies in one call. The bodies become ids 1 and 2 in list
            // order, both under header 1, as the group_concat assertions in later tests show.
            c.SaveForm(new ScreenViewModel { Header = new FormScreenHeader { ControlId = 1 }, Body = new List<FormScreenBody> { new FormScreenBody { ControlId = 1, Text = "Name" }, new FormScreenBody { ControlId = 2 } } }).Wait();
            db.NewRequest();
            return db;
        }

        [Fact]
        public void FormIsSavedWithItsControlsAndReadBack()
        {
            var c = new FormDesignerController();
            using (Form(c))
            {
                // Both seeded controls come back, in id order.
                Assert.Equal(new[] { 1, 2 }, Content<List<FormControls>>(c.GetFormControls().Result).Select(f => f.Id));
                var form = Content<ScreenViewModel>(c.GetFormScreen(1).Result);
                // Each body is read back with its Control object filled in. The second body was
                // saved without Text, so it contributes an empty text and reads as ":2".
                Assert.Equal(new[] { "Name:1", ":2" }, form.Body.Select(b => b.Text + ":" + b.Control.Id));
                // Single() also checks that exactly one form exists.
                Assert.Equal(1, Content<List<ScreenViewModel>>(c.GetAllFormScreen().Result).Single().Header.ControlId);
            }
        }

        [Fact]
        public void HeaderAndBodyAreAddedAndUpdatedOneByOne()
        {
            var c = new FormDesignerController();
            using (var db = Form(c))
            {
                // With no Id set the call inserts, so this becomes header 2. The body saved next
                // refers to it through HeaderId 2 and becomes body 3.
                c.SaveFormScreenHeader(new FormScreenHeader { ControlId = 2 }).Wait();
                c.SaveFormScreenBody(new FormScreenBody { HeaderId = 2, ControlId = 2, Text = "Age" }).Wait();
                // With an Id set, the same calls update in place: header 1 now points at control
                // 2, and body 1 gets its new text. Body 2 is left untouched.
                c.SaveFormScreenHeader(new FormScreenHeader { Id = 1, ControlId = 2 }).Wait();
                c.SaveFormScreenBody(new FormScreenBody { Id = 1, HeaderId = 1, ControlId = 2, Text = "Full name" }).Wait();
                Assert.Equal("1:2,2:2", db.Scalar("SELECT group_concat(Id || ':' || ControlId) FROM FormScreenHeaders"));
                // The entry "2:1:" shows that body 2's Text is stored as an empty string, not
                // NULL. In SQLite a NULL makes the whole || expression NULL, and group_concat
                // would then drop that entry.
                Assert.Equal("1:1:Full name,2:1:,3:2:Age", db.Scalar("SELECT group_concat(Id || ':' || HeaderId || ':' || Text) FROM FormScreenBodies"));
            }
        }

        [Fact]
        public void FormAsReadIsEditedAndSavedAgainWithoutCopiesOfItsControlsOrHeader()
        {
            var c = new FormDesignerController();
            using (var db = Form(c))
            {
                // The JSON round trip yields a detached copy of the form, like one posted by a
                // client, still carrying the ids that the read produced.
                var form = JToken.FromObject(Content<ScreenViewModel>(c.GetFormScreen(1).Result)).ToObject<ScreenViewModel>();
                db.NewRequest();
                c.EditFormDesigner(1, form).Wait();
                db.NewRequest();
                // Resetting the header id makes SaveForm insert a second header. The expected
                // "2|2|…" still counts two controls, so the Control objects embedded in the bodies
                // are not inserted again. Each header ends up owning bodies for controls 1 and 2.
                form.Header.Id = 0;
                c.SaveForm(form).Wait();
                // The inner ORDER BY fixes the order in which group_concat sees the rows, so the
                // expected string is stable.
                Assert.Equal("2|2|1:1,1:2,2:1,2:2", db.Scalar("SELECT (SELECT COUNT(*) FROM FormControls) || '|' || (SELECT COUNT(*) FROM FormScreenHeaders) || '|' || (SELECT group_concat(HeaderId || ':' || ControlId) FROM (SELECT * FROM FormScreenBodies ORDER BY HeaderId, ControlId))"));
            }
        }

        [Fact]
        public void FormIsEditedAndDeleted()
        {
            var c = new FormDesignerController();
            using (var db = Form(c))
            {
                // An edit whose Body list is missing is answered with BadRequest. The count that
                // follows shows the two existing bodies survive the refused edit.
                Assert.IsType<BadRequestResult>(c.EditFormDesigner(1, new ScreenViewModel { Header = new FormScreenHeader { ControlId = 2 } }).Result);
                Assert.Equal(2L, db.Scalar("SELECT COUNT(*) FROM FormScreenBodies"));
                // A valid edit replaces both the header's control and the whole body list. The
                // join afterwards finds a single body, "Only", under a header that points at
                // control 2.
                c.EditFormDesigner(1, new ScreenViewModel { Header = new FormScreenHeader { ControlId = 2 }, Body = new List<FormScreenBody> { new FormScreenBody { ControlId = 2, Text = "Only" } } }).Wait();
                Assert.Equal("2|Only", db.Scalar("SELECT h.ControlId || '|' || group_concat(b.Text) FROM FormScreenHeaders h JOIN FormScreenBodies b ON b.HeaderId = h.Id"));
                db.NewRequest();
                // Delete removes the header together with its bodies, after which GetFormScreen(1)
                // reports NotFound.
                Assert.IsType<OkResult>(c.DeleteFormDesigner(1).Result);
                Assert.Equal(0L, db.Scalar("SELECT (SELECT COUNT(*) FROM FormScreenHeaders) + (SELECT COUNT(*) FROM FormScreenBodies)"));
                Assert.IsType<NotFoundResult>(c.GetFormScreen(1).Result);
            }
        }
    }
}
