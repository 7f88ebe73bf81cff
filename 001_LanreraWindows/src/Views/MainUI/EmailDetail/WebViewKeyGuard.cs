/*
 * Holds a JavaScript snippet for a web view that cancels browser keyboard shortcuts and Ctrl+wheel
 * zoom inside rendered content.
 */
namespace Lanrera.Windows.Views.MainUI.EmailDetail;

public static class WebViewKeyGuard
{
    /// <summary>
    /// The window flag makes reinjection a no-op, and keys pressed with Meta are never blocked.
    /// Listeners run in the capture phase. The wheel listener is passive:false because a passive
    /// listener cannot call preventDefault.
    /// </summary>
    public const string Script = """
        (function(){if(window.__lanreraKeyGuard)return;window.__lanreraKeyGuard=1;
        function block(e){if(e.metaKey)return false;var c=String(e.code||''),k=String(e.key||'').toLowerCase();
         if(c==='F3'||c==='F5'||c==='F7'||c==='F12'||k==='browserrefresh'||k==='browserback'||k==='browserforward'||k==='browsersearch')return true;
         if(e.altKey&&!e.ctrlKey&&(c==='ArrowLeft'||c==='ArrowRight'))return true;
         return !!(e.ctrlKey&&!e.altKey&&(c==='KeyR'||c==='KeyP'||c==='KeyF'||c==='KeyG'||c==='Equal'||c==='Minus'||c==='Digit0'
          ||c==='NumpadAdd'||c==='NumpadSubtract'||c==='Numpad0'));}
        window.addEventListener('keydown',function(e){if(block(e))e.preventDefault();},true);
        window.addEventListener('wheel',function(e){if(e.ctrlKey&&!e.metaKey)e.preventDefault();},{capture:true,passive:false});})();
        """;
}
