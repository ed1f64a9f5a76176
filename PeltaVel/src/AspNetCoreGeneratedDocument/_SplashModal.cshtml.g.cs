#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_SplashModal.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__SplashModal : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            var nonce = RoleAddingMiddleware.ScriptNonce(Html);
            WriteLiteral("<!-- VIEW: Shared/_SplashModal.cshtml -->\r\n\r\n<!-- _SplashModal.cshtml -->\r\n<div b-7thwl2k0g7 id=\"splashModalWrapper\" style=\"display: none;\">\r\n    <div b-7thwl2k0g7 class=\"modal fade\" id=\"splashModal\" tabindex=\"-1\" aria-modal=\"true\" role=\"dialog\">\r\n        <div b-7thwl2k0g7 class=\"modal-dialog modal-dialog-centered splash-modal-dialog\">\r\n            <div b-7thwl2k0g7 class=\"modal-content splash-modal-content position-relative\">\r\n                <div b-7thwl2k0g7 class=\"modal-body text-center text-white\">\r\n                    <div b-7thwl2k0g7 id=\"splashImageContainer\" class=\"my-4\">\r\n                        <img b-7thwl2k0g7 id=\"splashImage\"");
            BeginWriteAttribute("src", " src=\"", 606, "\"", 612, 0);
            EndWriteAttribute();
            WriteLiteral(" alt=\"Splash\" style=\"max-width: 100%; max-height: 250px;\" />\r\n                    </div>\r\n\r\n                    <div b-7thwl2k0g7 style=\"padding-top: 70px !important; text-align: center !important; vertical-align: middle !important;\">\r\n                        <div b-7thwl2k0g7 id=\"splashText\" class=\"form-label text-center px-3\" style=\"min-height: 80px;\"></div>\r\n                    </div>\r\n\r\n                    <h3 b-7thwl2k0g7 class=\"fw-bold position-absolute\" style=\"font-size: 0.9rem; bottom: 10px; left: 15px; margin: 0;\">\r\n                        PeltaVel<sup b-7thwl2k0g7>®</sup>\r\n                    </h3>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n\r\n<script");
            BeginWriteAttribute("nonce", " nonce=\"", 1273, "\"", 1293, 1);
#nullable restore
#line (62,10)-(62,22) "H:\ai_build_local\PeltaVel\Views\Shared\_SplashModal.cshtml"
WriteAttributeValue("", 1281, nonce, 1281, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
    const splashData = [
        { img: '/img/bg_blackbrains.gif',   text: 'Booting Zero-Training AI™ Reports' },
        { img: '/img/bg_blackelectric.gif', text: 'Calibrating Zero-Training AI™ Decision Matrix' },
        { img: '/img/bk_redlines.gif', text: 'SQLServer, Oracle, PostgreSQL, MySQL, MariaDB, SQLite' },
        { img: '/img/zdeeplearning2.gif',   text: 'AI Reports Engine Ready' }
    ];

    let splashIndex = 0;
    let cycleTimeout;

    function typeText(element, text, callback) {
        element.innerHTML = '';
        let index = 0;
        function typeNext() {
            if (index < text.length) {
                if (text[index] === '\n') {
                    element.innerHTML += '<br>';
                } else {
                    element.innerHTML += text[index];
                }
                index++;
                setTimeout(typeNext, 50);
            } else if (callback) {
                callback();
            }
        }
        typeNext();
    }

    function displaySlide(modalElement, index) {
        const { img, text } = splashData[index];
        const contentEl = modalElement.querySelector('.splash-modal-content');
        const textEl = modalElement.querySelector('#splashText');

        contentEl.style.backgroundImage = `url('${img}')`;
        contentEl.style.backgroundSize = 'cover';
        contentEl.style.backgroundPosition = 'center';
        contentEl.style.backgroundRepeat = 'no-repeat';

        const imageEl = modalElement.querySelector('#splashImage');
        if (imageEl) imageEl.remove();

        typeText(textEl, text);
    }

    function hookModalEvents(modalElement) {
        splashIndex = 0;
        const showNext = () => {
            if (splashIndex < splashData.length) {
                displaySlide(modalElement, splashIndex);
                splashIndex++;
                cycleTimeout = setTimeout(showNext, 5000);
            } else {
                const modal = bootstrap.Modal.getInstance(modalElement);
                if (modal) modal.hide();
            }
        };
        showNext();
    }

    // function showSplashModal() {

    //     const modalHtml = document.getElementById(""splashModalWrapper"").innerHTML;
    //     const container = document.createElement(""div"");
    //     container.innerHTML = modalHtml;
    //     document.body.appendChild(container);

    //     const modalElement = container.querySelector(""#splashModal"");
    //     currentSplashModal = new bootstrap.Modal(modalElement, {
    //         backdrop: 'static',
    //         keyboard: false
    //     });

    //     modalElement.addEventListener('shown.bs.modal', () => hookModalEvents(modalElement), { once: true });

    //     currentSplashModal.show();

    //     modalElement.addEventListener('shown.bs.modal', () => {
    //     hookModalEvents(modalElement);
    //     addStarsToSplash(modalElement); // ✅ Add this line
    //     }, { once: true });
    // }

    function addStarsToSplash(modalElement) {
        const contentEl = modalElement.querySelector('.splash-modal-content');
        if (!contentEl) return;

        const canvas = document.createElement('canvas');
        canvas.style.position = 'absolute';
        canvas.style.top = '0';
        canvas.style.left = '0';
        canvas.style.width = '100%';
        canvas.style.height = '100%';
        canvas.style.zIndex = '1';
        canvas.style.pointerEvents = 'none';

        contentEl.appendChild(canvas);

        const ctx = canvas.getContext(""2d"");

        function resizeCanvas() {
            canvas.width = contentEl.clientWidth;
            canvas.height = contentEl.clientHeight;
        }

        resizeCanvas();
        window.addEventListener('resize', resizeCanvas);

        let stars = [];

        function createStar() {
            const x = Math.random() * canvas.width;
            const y = Math.random() * canvas.height * 0.5;
            const length = Math.random() * 80 + 20;
            const speed = Math.random() * 4 + 2;
            stars.push({ x, y, length, speed });
        }

        function animateStars() {
            ctx.clearRect(0, 0, canvas.width, canvas.height);
            ctx.strokeStyle = ""rgba(255,255,255,0.8)"";
            ctx.lineWidth = 1.5;

            stars.forEach(star => {
                ctx.beginPath();
                ctx.moveTo(star.x, star.y);
                ctx.lineTo(star.x + star.length, star.y + star.length * 0.3);
                ctx.stroke();

                star.x += star.speed;
                star.y += star.speed * 0.3;
            });

            stars = stars.filter(s => s.x < canvas.width && s.y < canvas.height);
            if (Math.random() < 0.2) createStar();

            requestAnimationFrame(animateStars);
        }

        animateStars();
    }


    document.addEventListener('DOMContentLoaded', function () {
        // Hide all pop-ups initially
        document.querySelectorAll('.pop-up').forEach(el => {
            el.style.display = 'none';
        });

        // Fade in effect
        document.querySelectorAll('.pop-up').forEach(el => {
            el.style.opacity = 0;
            el.style.display = 'block';
            let opacity = 0;
            const fadeIn = setInterval(() => {
                opacity += 0.05;
                el.style.opacity = opacity;
                if (opacity >= 1) clearInterval(fadeIn);
            }, 50); // ~1000ms total
        });

        // Close button click handler
        document.querySelectorAll('.close-button').forEach(btn => {
            btn.addEventListener('click', function (e) {
                document.querySelectorAll('.pop-up').forEach(el => {
                    let opacity = 1;
                    const fadeOut = setInterval(() => {
                        opacity -= 0.07;
                        el.style.opacity = opacity;
                        if (opacity <= 0) {
                            el.style.display = 'none';
                            clearInterval(fadeOut);
                        }
                    }, 50); // ~700ms total
                });

                const overlay = document.getElementById('overlay');
                if (overlay) {
                    overlay.classList.remove('blur-in');
                    overlay.classList.add('blur-out');
                }

                e.stopPropagation();

            });
        });
    });

</script>

<script");
            BeginWriteAttribute("nonce", " nonce=\"", 7924, "\"", 7944, 1);
#nullable restore
#line (300,10)-(300,22) "H:\ai_build_local\PeltaVel\Views\Shared\_SplashModal.cshtml"
WriteAttributeValue("", 7932, nonce, 7932, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
    document.addEventListener('shown.bs.modal', function (e) {
      if (e.target && e.target.id === 'splashModal') {
        document.body.classList.add('z-pulse-backdrop');
      }
    });

    document.addEventListener('hidden.bs.modal', function (e) {
      if (e.target && e.target.id === 'splashModal') {
        document.body.classList.remove('z-pulse-backdrop');
      }
    });
</script>

<style>
    .splash-modal-content {
        background-image: url('/img/bg_blackbrains.gif');
        background-size: cover;
        background-position: center;
        border-radius: 15px;
        border: 2px solid white;
        box-shadow: 0 0 30px rgba(255, 255, 255, 0.3);
        min-height: 280px;
        padding: 10px;
        height: 280px; /* fixed height updated for 16:9 aspect ratio */
        overflow-y: auto; /* scroll if content exceeds */
    }

    .splash-modal-content {
        animation: fadeInUp 0.8s ease-out;
    }

    .splash-modal-dialog {
        width: 90%;
        max-width: 480px;
        margin-left: auto;
        margin-right: auto;
    }

    @media (min-width: 768px) {
        .splash-modal-dialog {
            max-width: 480px;
        }
    }

    @media (min-width: 992px) {
        .splash-modal-dialog {
            max-width: 480px;
        }
    }

    @keyframes fadeInUp {
        from {
            opacity: 0;
            transform: translateY(40px);
        }

        to {
            opacity: 1;
            transform: translateY(0);
        }
    }

    p {
        line-height: .8;
    }

    .form-label {
        color: white !important;
        font-size: 1.4em !important;
    }

    .same-width {
        width: 280px;
        margin: 0 auto;
        display: block;
        font-size: 0.9rem;
    }

    .btn-sky-gradient {
        background: linear-gradient(to bottom right, #e6f7ff, #ccf2ff);
        border: 1px solid #b3e0ff;
        color: #004466;
        font-weight: 500;
    }

    .btn-sky-gradient:hover {
        background: linear-gradient(to bottom right, #d9f0ff, #b3eaff);
        border-color: #99d6ff;
        color: #003344;
    }

    #splashText {
        font-weight: bold !important;
    }

</style>


<style>
    ");
            WriteLiteral(@"@keyframes zBackdropPulse {
        0% {
            background-color: #000;
        }

        50% {
            background-color: darkslategray;
        }

        100% {
            background-color: #000;
        }
    }

    body.z-pulse-backdrop .modal-backdrop.show {
        --bs-backdrop-opacity: 1 !important;
        opacity: 1 !important;
        animation: zBackdropPulse 4.5s ease-in-out infinite;
        z-index: 1040 !important; /* Ensure it stays behind the modal */
    }
</style>

<style>
    .modal-backdrop.show {
        --bs-backdrop-bg: #000 !important;
        --bs-backdrop-opacity: 1 !important;
    }
</style>

");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
