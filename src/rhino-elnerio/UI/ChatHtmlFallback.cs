namespace RhinoElnerio.UI;

/// <summary>
/// Stateless holder for the page text; each call rebuilds the string.
/// </summary>
internal static class ChatHtmlFallback
{
    /// <summary>
    /// User, error and system text is inserted with `createTextNode`, so it is never parsed as
    /// markup. Assistant chunks accumulate in `raw`, and each chunk rewrites the whole bubble's
    /// text. `cur` must come from `startAssistantMessage`, or the appended text is dropped. Enter
    /// sends, while Shift+Enter keeps a newline, and Escape posts `stop`. `setInputEnabled(false)`
    /// swaps Send for Stop. `setMcpState` hides the input when running in `desktop` mode. The
    /// `ready` call sits in try/catch so a failing bridge doesn't stop the page from loading.
    /// </summary>
    private const string HtmlTemplate = """
<!DOCTYPE html>
<html><head><meta charset='UTF-8'>
<style>
body{font-family:system-ui;margin:0;display:flex;flex-direction:column;height:100vh;background:#1e1e1e;color:#d4d4d4}
#chat{flex:1;overflow-y:auto;padding:12px}
.m{margin:8px 0;padding:8px 12px;border-radius:8px;max-width:85%;word-wrap:break-word}
.m-u{background:#264f78;margin-left:auto}
.m-a{background:#2d2d2d}
.m-s{background:transparent;color:#666;text-align:center;font-size:0.85em;max-width:100%}
.m-e{background:#5c1d1d;max-width:100%}
.t-row{font-size:0.8em;color:#888;padding:4px 12px}
#input-area{display:flex;padding:8px;border-top:1px solid #333;background:#252526}
#mi{flex:1;background:#3c3c3c;color:#d4d4d4;border:1px solid #555;border-radius:4px;padding:8px;font-size:14px;resize:none}
#mi:focus{outline:none;border-color:#007acc}
button{background:#007acc;color:white;border:none;border-radius:4px;padding:8px 16px;cursor:pointer;margin-left:6px}
button:hover{background:#005999}
button:disabled{opacity:0.5;cursor:default}
#toolbar{display:flex;justify-content:space-between;padding:4px 8px;background:#333;font-size:0.8em}
#toolbar a{color:#888;cursor:pointer;text-decoration:none}
#toolbar a:hover{color:#ddd}
</style></head><body>
<div id='toolbar'>
<div><select id='model-sel' onchange="doNav('setmodel/'+this.value)" style='background:#444;color:#aaa;border:1px solid #555;border-radius:3px;font-size:11px;padding:1px 4px'><option value='auto'>Auto</option><option value='haiku' selected>Haiku</option><option value='sonnet'>Sonnet</option></select></div>
<div>
<a id='mcp-btn' onclick="doNav('mcp')">MCP</a>
<a id='watch-btn' onclick="doNav('watch')">Watch</a>
<a onclick="doNav('settings')">Settings</a>
<a onclick="doNav('history')">History</a>
<a onclick="doNav('clear')">New Chat</a>
</div>
</div>
<div id='chat'></div>
<div id='input-area'>
<textarea id='mi' rows='2' placeholder='Describe what you want to create...'></textarea>
<button id='sb' onclick='doSend()'>Send</button>
<button id='xb' onclick="doNav('stop')" style='display:none;background:#c44'>Stop</button>
</div>
<script>
var chat=document.getElementById('chat');var inp=document.getElementById('mi');var cur=null;var raw='';
$$BRIDGE$$
inp.onkeydown=function(e){if((e.keyCode||e.which)===13&&!e.shiftKey){e.preventDefault();doSend();return false}};document.onkeydown=function(e){if((e.keyCode||e.which)===27)doNav('stop')};
function addUserMessage(t){var d=document.createElement('div');d.className='m m-u';d.style.color='#e4e4e7';d.appendChild(document.createTextNode(t));chat.appendChild(d);chat.scrollTop=chat.scrollHeight}
function startAssistantMessage(){cur=document.createElement('div');cur.className='m m-a';raw='';chat.appendChild(cur)}
function appendAssistantText(t){if(cur){raw+=t;if(cur.textContent!==undefined)cur.textContent=raw;else cur.innerText=raw}chat.scrollTop=chat.scrollHeight}
function finalizeAssistantMessage(){cur=null;raw=''}
function showToolIndicator(n,d,s,h){var el=document.createElement('div');el.className='t-row';var b=document.createElement('span');b.style.color=s==='done'?'#4ade80':s==='error'?'#f44':'#eab308';b.appendChild(document.createTextNode('\u2022 '));el.appendChild(b);el.appendChild(document.createTextNode(''+d));if(h&&s==='error'){el.appendChild(document.createElement('br'));var hs=document.createElement('span');hs.style.cssText='color:#71717a;font-size:10px;font-style:italic';hs.appendChild(document.createTextNode(''+h));el.appendChild(hs)}chat.appendChild(el)}
function showContextBar(t){if(!t)return;var d=document.createElement('div');d.style.cssText='padding:4px 14px;font-size:10px;color:#52525b;background:#1a1a1d;font-family:Consolas,monospace';d.appendChild(document.createTextNode(t));chat.appendChild(d)}
function showError(e){var d=document.createElement('div');d.className='m m-e';d.appendChild(document.createTextNode(e));chat.appendChild(d)}
function showSystemMessage(t){var d=document.createElement('div');d.className='m m-s';d.appendChild(document.createTextNode(t));chat.appendChild(d)}
function showImage(b,a){var i=document.createElement('img');i.src='data:image/png;base64,'+b;i.style.maxWidth='100%';chat.appendChild(i)}
function setInputEnabled(e){inp.disabled=!e;document.getElementById('sb').style.display=e?'':'none';document.getElementById('xb').style.display=e?'none':''}
function showThinking(){var d=document.createElement('div');d.id='thinking';d.style.color='#888';d.innerHTML='Thinking...';chat.appendChild(d)}
function hideThinking(){var el=document.getElementById('thinking');if(el&&el.parentNode)el.parentNode.removeChild(el)}
function clearChat(){chat.innerHTML='';showSystemMessage('New chat started.')}
function clearChatOnly(){chat.innerHTML=''}
function showHistoryPanel(){}
function hideHistoryPanel(){}
function fillPrompt(t){inp.value=t}
function setMcpState(enabled,running,port,mode,docName){var b=document.getElementById('mcp-btn');if(!b)return;var m=mode||'off';var locked=running&&m==='desktop';var label='MCP Off';if(running){label=locked?'MCP Locked':'MCP On';}else if(enabled){label='MCP On';}b.innerText=label;b.style.color=enabled?'#22c55e':'';var dn=docName||'';b.title=running?('MCP '+(locked?'locked':'open')+' on port '+(port||'?')+(dn?'\\nDoc: '+dn:'')):(enabled?'MCP enabled':'MCP disabled');inp.style.display=locked?'none':'';document.getElementById('sb').style.display=locked?'none':''}
function setWatchMode(a){var b=document.getElementById('watch-btn');if(b)b.style.color=a?'#f44':''}
function setWatchVisibility(v){var b=document.getElementById('watch-btn');if(b)b.style.display=v?'':'none'}
function updateModelSelector(v){var s=document.getElementById('model-sel');if(s)s.value=v}
function setModelCatalog(c){}
function dismissPlanApproval(){}
function setShellState(s){}
function showWatchActivity(s){var d=document.createElement('div');d.style.cssText='font-size:11px;color:#71717a;padding:4px 14px;border-left:2px solid #f44;margin:4px 12px;white-space:pre-wrap';d.appendChild(document.createTextNode(s));chat.appendChild(d);chat.scrollTop=chat.scrollHeight}
function updateCostEstimate(min,max){var btn=document.getElementById('sb');if(btn&&max>0){btn.title='Estimated: $'+min.toFixed(3)+'-$'+max.toFixed(3)}else if(btn){btn.title=''}}
showSystemMessage('Rhino Elnerio Chat');
try{doNav('ready')}catch(e){}
</script></body></html>
""";

    private const string BridgeLocationHref = "function doNav(a){window.location.href='rhinoaurox://'+a+'/'}\nfunction doSend(){var t=inp.value;if(t)t=t.replace(/^\\s+|\\s+$/g,'');if(!t)return;window.location.href='rhinoaurox://send/'+encodeURIComponent(t);inp.value=''}";
    private const string BridgeTitleChange = "var _nc=0;function doNav(a){document.title='rhinoaurox://'+a+'/|'+(++_nc)}\nfunction doSend(){var t=inp.value;if(t)t=t.replace(/^\\s+|\\s+$/g,'');if(!t)return;document.title='rhinoaurox://send/'+encodeURIComponent(t)+'|'+(++_nc);inp.value=''}";

    /// <summary>
    /// `true` selects the title-change bridge and `false` selects the navigation bridge. The
    /// template holds the placeholder once, so exactly one snippet is inserted.
    /// </summary>
    public static string GetHtml(bool useWebView2Bridge)
        => HtmlTemplate.Replace("$$BRIDGE$$", useWebView2Bridge ? BridgeTitleChange : BridgeLocationHref);

    /// <summary>
    /// Shortcut for the navigation-bridge page, rebuilt on each read.
    /// </summary>
    public static string Html => GetHtml(false);
}
