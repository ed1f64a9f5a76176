using System;
using System.Threading.Tasks;
using PeltaVel.AI.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace PeltaVel.Controllers
{
    /// <summary>
    /// View model used by the Setting/Index view to show Phi test results.
    /// </summary>
    public class TestResultViewModel
    {
        public bool   Success  { get; set; }
        /// <summary>
        /// Null when the model is not configured. On error it holds the full exception text,
        /// including the stack trace.
        /// </summary>
        public string Output   { get; set; }
        public string Message  { get; set; } = string.Empty;
    }

    /// <summary>
    /// Controller that tests the locally configured language model.
    /// </summary>
    public class SettingController : Controller
    {
        private readonly PathManager         _pathManager;
        private readonly ILocalLlmService    _llmService;

        /// <summary>
        /// Missing dependencies fail at construction rather than at the first request.
        /// </summary>
        public SettingController(PathManager pathManager, ILocalLlmService llmService)
        {
            _pathManager = pathManager ?? throw new ArgumentNullException(nameof(pathManager));
            _llmService  = llmService ?? throw new ArgumentNullException(nameof(llmService));
        }

        /// <summary>
        /// Loads the Setting Index view.
        /// </summary>
        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Executes a model test and returns the Setting index view with the result.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Test()
        {
            var vm = new TestResultViewModel();

            try
            {
                // The configuration check keeps CompleteAsync from being called on a model that is
                // not set up.
                if (!_llmService.IsConfigured)
                {
                    vm.Success  = false;
                    vm.Message  = "Phi model is NOT configured. Check model path in Program.cs / PhiSingleton.";
                    vm.Output   = null;
                }
                else
                {
                    // Any reply that does not throw counts as success, even an empty one.
                    string response = await _llmService.CompleteAsync("Hello, world!", 100);
                    vm.Success = true;
                    vm.Message  = "Phi-4-mini responded successfully!";
                    vm.Output   = response;
                }
            }
            catch (Exception ex)
            {
                vm.Success  = false;
                vm.Message  = "Error during test: " + ex.Message;
                vm.Output   = ex.ToString();
            }

            return View("Index", vm);
        }
    }
}
