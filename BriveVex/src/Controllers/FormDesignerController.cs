/*
 * Web API actions that read and write form screen definitions: a header record, body rows that
 * point to it through HeaderId, and a catalog of form controls. Reads load a header and then its
 * body rows, eager-loading each row's Control and ScreenHeader. Writes go through the shared
 * Uow.Instance repositories. Some actions stage changes and call Commit once, while SaveForm and
 * EditFormDesigner pass ImmediatedCommit: true on each repository call.
 */
using BriveVex.Models;
using BRASALIX.Models.EntityModel;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace BriveVex.Controllers
{
    public class FormDesignerController : ApiController
    {
        [Route("api/FormDesigner/GetFormScreen")]
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetFormScreen(int HeaderId)
        {
            // An unknown HeaderId gives NotFound, and no body query is run.
            FormScreenHeader GetHeader = Uow.Instance.RepoOf<FormScreenHeader>().GetById(HeaderId);
            if (GetHeader != null)
            {
                // Body rows are matched on HeaderId. The two Include calls load each row's Control
                // and ScreenHeader in the same query, so the client gets them filled in.
                List<FormScreenBody> GetBody = Uow.Instance.RepoOf<FormScreenBody>().GetAll().Where(s => s.HeaderId == GetHeader.Id).Include(s => s.Control).Include(s => s.ScreenHeader).ToList();

                ScreenViewModel viewModel = new ScreenViewModel();

                viewModel.Header = GetHeader;

                viewModel.Body = GetBody;

                return Ok(viewModel);
            }
            else
            {
                return NotFound();
            }
        }
        [Route("api/FormDesigner/GetFormControls")]
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetFormControls()
        {
            // An empty table gives Ok with an empty list.
            List<FormControls> GetControls = Uow.Instance.RepoOf<FormControls>().GetAll().ToList();

            if (GetControls != null)
            {
                return Ok(GetControls);
            }
            else
            {
                return NotFound();
            }
        }
        [Route("api/FormDesigner/SaveFormControls")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> SaveFormControls(FormControls Controls)
        {
            if (Controls != null)
            {
                // An Id of 0 marks a new record to add, and any other Id updates the existing one.
                // Nothing is saved until Commit.
                if (Controls.Id == 0)
                {
                    Uow.Instance.RepoOf<FormControls>().Add(Controls);
                }
                else
                {
                    Uow.Instance.RepoOf<FormControls>().Update(Controls);
                }

                Uow.Instance.Commit();

                return Ok();
            }
            else
            {
                return BadRequest();
            }
        }
        [Route("api/FormDesigner/SaveFormScreenHeader")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> SaveFormScreenHeader(FormScreenHeader Header)
        {
            if (Header != null)
            {
                // The Control reference is cleared so that only the header itself, not an attached
                // control object, is handed to the repository.
                Header.Control = null;
                if (Header.Id == 0)
                {
                    Uow.Instance.RepoOf<FormScreenHeader>().Add(Header);
                }
                else
                {
                    Uow.Instance.RepoOf<FormScreenHeader>().Update(Header);
                }

                Uow.Instance.Commit();

                return Ok();
            }
            else
            {
                return BadRequest();
            }
        }
        [Route("api/FormDesigner/SaveFormScreenBody")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> SaveFormScreenBody(FormScreenBody Body)
        {

            if (Body != null)
            {
                // Both navigation references are cleared so the saved row carries only its foreign
                // keys.
                Body.Control = null;
                Body.ScreenHeader = null;
                if (Body.Id == 0)
                {

                    Uow.Instance.RepoOf<FormScreenBody>().Add(Body);
                }
                else
                {
                    Uow.Instance.RepoOf<FormScreenBody>().Update(Body);
                }

                Uow.Instance.Commit();

                return Ok();
            }
            else
            {

                return BadRequest();
            }

        }

        [Route("api/FormDesigner/SaveForm")]
        [HttpPost]
        
        public async System.Threading.Tasks.Task<IHttpActionResult> SaveForm(ScreenViewModel viewmodel)
        {
            try
            {
                if(viewmodel != null)
                {
                    if(viewmodel.Header != null)
                    {
                        viewmodel.Header.Control = null;
                        // The header is committed at once so that any key assigned on save is in
                        // place before the body rows copy it below.
                        Uow.Instance.RepoOf<FormScreenHeader>().Add(viewmodel.Header, ImmediatedCommit: true);
                    }
                    if(viewmodel.Body != null)
                    {
                        foreach(var item in viewmodel.Body)
                        {
                            // Each row is tied to the header just saved, whatever HeaderId the
                            // client sent.
                            item.HeaderId = viewmodel.Header.Id;
                            // A missing Text is stored as an empty string rather than null.
                            item.Text = item.Text ?? "";
                            item.Control = null;
                            item.ScreenHeader = null;
                            Uow.Instance.RepoOf<FormScreenBody>().Add(item, ImmediatedCommit: true);
                        }
                    }
                    return Ok();
                }
                return BadRequest();
              
            }
            catch (Exception)
            {
                // The rethrow keeps the original exception and stack trace.
                throw;
            }
        }

        [Route("api/FormDesigner/GetAllFormScreen")]
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetAllFormScreen()
        {
            List<ScreenViewModel> modelList = new List<ScreenViewModel>();
            // Headers are loaded first, then one body query is run per header. For example, 10
            // headers cost 11 queries.
            var headers = await Uow.Instance.RepoOf<FormScreenHeader>().GetAll().ToListAsync();
            foreach(var item in headers)
            {
                List<FormScreenBody> GetBody = Uow.Instance.RepoOf<FormScreenBody>().GetAll().Where(s => s.HeaderId == item.Id).Include(s => s.Control).Include(s => s.ScreenHeader).ToList();

                ScreenViewModel viewModel = new ScreenViewModel();

                viewModel.Header = item;

                viewModel.Body = GetBody;
                modelList.Add(viewModel);
            }

            return Ok(modelList);
        }
        [Route("api/FormDesigner/DeleteFormDesigner")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> DeleteFormDesigner(int HeaderId)
        {
            FormScreenHeader GetHeader = Uow.Instance.RepoOf<FormScreenHeader>().GetById(HeaderId);
            if (GetHeader != null)
            {

                // The body rows are deleted along with the header, so none is left pointing at a
                // removed HeaderId. The single Commit below saves every delete together.
                List<FormScreenBody> GetBody = Uow.Instance.RepoOf<FormScreenBody>().GetAll().Where(s => s.HeaderId == GetHeader.Id).ToList();
                foreach (FormScreenBody body in GetBody)
                {
                    Uow.Instance.RepoOf<FormScreenBody>().Delete(body);
                }

                Uow.Instance.RepoOf<FormScreenHeader>().Delete(GetHeader);

                Uow.Instance.Commit();


                return Ok();
            }
            else
            {
                return NotFound();
            }
        }

        [Route("api/FormDesigner/EditFormDesigner")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> EditFormDesigner(int HeaderId, ScreenViewModel viewmodel)
        {
            // The header and the body list are both required, even though the existing rows are
            // replaced wholesale.
            if (viewmodel == null || viewmodel.Header == null || viewmodel.Body == null)
            {
                return BadRequest();
            }
            FormScreenHeader GetHeader = Uow.Instance.RepoOf<FormScreenHeader>().GetById(HeaderId);
            if (GetHeader != null)
            {

                List<FormScreenBody> GetBody = Uow.Instance.RepoOf<FormScreenBody>().GetAll().Where(s => s.HeaderId == GetHeader.Id).ToList();
                foreach (FormScreenBody body in GetBody)
                {
                    // Editing replaces rather than merges. Every existing row is deleted and
                    // committed, the header is updated, and the request's rows are added back. For
                    // example, header 5 with 3 rows, edited with 2 rows, ends with those 2 rows
                    // under HeaderId 5.
                    Uow.Instance.RepoOf<FormScreenBody>().Delete(body, ImmediatedCommit: true);
                }
                // The Id in the route wins over any Id in the request body, so the update lands on
                // the header that was looked up.
                viewmodel.Header.Id = GetHeader.Id;
                Uow.Instance.RepoOf<FormScreenHeader>().Update(viewmodel.Header, ImmediatedCommit: true);

                foreach(var item in viewmodel.Body)
                {
                    // The new rows take the looked-up header's Id. Each one is committed on its
                    // own, so a failure partway through leaves only the rows added before it.
                    item.HeaderId = viewmodel.Header.Id;
                    item.Text = item.Text ?? "";
                    item.Control = null;
                    item.ScreenHeader = null;
                    Uow.Instance.RepoOf<FormScreenBody>().Add(item, ImmediatedCommit: true);
                }

                return Ok();
            }
            else
            {
                return NotFound();
            }
        }
    }
}
