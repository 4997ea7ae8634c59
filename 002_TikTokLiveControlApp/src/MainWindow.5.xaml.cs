/*
 * Builds JavaScript for a browser page that posts a comment in a live room, confirms it appeared
 * and pins a product, plus C# helpers that tidy the returned comment results and shape a pin
 * request body. Each builder serializes its arguments into a JSON object literal at the top of a
 * self-invoking script, and each script reports back as a JSON string with success, error and
 * detail fields. Commenting takes two steps that share window.__tktlLastCommentSend: the send
 * script fills the input, stores a baseline count and schedules the actual send. The confirm
 * script must run later in the same page, because it judges the send against that stored record.
 * The two pin builders share no state with each other or with the comment scripts.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Nodes;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure;

namespace TikTokLiveControl.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills blank fields on the passed result in place and returns nothing. Each FirstNonEmpty
    /// call lists the field's current value ahead of the fallbacks. On success only SentBy and
    /// Debug are touched, so any Error or Detail already set stays on a successful result. On
    /// failure Error is assigned before Detail, so the Detail call already sees the resolved Error
    /// as its last candidate.
    /// </summary>
    private static void NormalizeAutoCommentResult(BrowserAutoCommentResult result, string fallbackError, string fallbackDetail, string fallbackDebug)
    {
        if (result.Success)
        {
            // The default 'message-visible' is the same sender name the confirm script reports
            // when no send method was recorded.
            result.SentBy = FirstNonEmpty(result.SentBy, "message-visible");
            result.Debug = FirstNonEmpty(result.Debug, fallbackDebug);
            return;
        }

        result.Error = FirstNonEmpty(result.Error, fallbackError);
        result.Detail = FirstNonEmpty(result.Detail, fallbackDetail, result.Error);
        result.Debug = FirstNonEmpty(result.Debug, fallbackDebug);
    }

    /// <summary>
    /// True only for a failed result whose four text fields are all null, empty or whitespace. This
    /// separates a result that carries no information at all from a failure that at least names an
    /// error or detail. A successful result never counts as empty, even with every text field
    /// blank.
    /// </summary>
    private static bool IsEmptyAutoCommentResult(BrowserAutoCommentResult result)
        => !result.Success &&
           string.IsNullOrWhiteSpace(result.SentBy) &&
           string.IsNullOrWhiteSpace(result.Error) &&
           string.IsNullOrWhiteSpace(result.Detail) &&
           string.IsNullOrWhiteSpace(result.Debug);

    /// <summary>
    /// The null-conditional read means a null result passes null and the fallback to FirstNonEmpty
    /// instead of throwing.
    /// </summary>
    private static string ResolveAutoCommentFailureReason(BrowserAutoCommentResult result, string fallback)
        => FirstNonEmpty(result?.Error, fallback);

    /// <summary>
    /// Returns the source of a self-invoking script whose value is a JSON string shaped like a
    /// BrowserAutoCommentResult, and that result never reports success. The script fills the input,
    /// using the prototype value setter plus bubbling input and change events, or execCommand
    /// insertText with a textContent fallback for content-editable boxes. It then stores the
    /// message and a visibleBefore count in window.__tktlLastCommentSend and returns
    /// 'pending-confirmation'. 250 ms later it finds the input again, clicks the best send button
    /// or fires Enter, and records sentBy or an error such as 'input-lost-before-click' in that
    /// record.
    /// </summary>
    private static string BuildAutoCommentScript(string message)
    {
        // Serializing an anonymous object with one property gives a JSON object literal that the
        // script binds to input. Quotes or line breaks in the message stay inside a string value
        // instead of ending the script text. The property name is already lower-case, so the
        // script reads it as input.message.
        var messageJson = JsonSerializer.Serialize(new { message }, JsonOptions.CamelCase);
        // findSendButton scores each visible, enabled control that does not contain the input. It
        // adds 4 if the control is inside root, the parent of the input's nearest ancestor with a
        // data-e2e, data-testid, form or class marker. It adds 1 if the control's left edge is not
        // left of the input's, 3 if it lies between 80 px above the input's top and 140 px below
        // its bottom, 8 for send, post, comment or chat wording, and 1 if it holds an svg. A
        // labelled Send button beside the input scores 16; an icon-only one scores 9. Ties go to
        // the smallest distance from the input's top-right corner to the control's top-left
        // corner.
        return @"(() => {
    const input = " + messageJson + @";
    const visible = (el) => {
        if (!el) return false;
        const rect = el.getBoundingClientRect();
        return rect.width > 0 && rect.height > 0;
    };
    const textOf = (el) => ((el && (el.textContent || el.getAttribute('aria-label') || el.getAttribute('title'))) || '').trim();
    const lowerTextOf = (el) => textOf(el).toLowerCase();
    const describe = (extra = {}) => JSON.stringify({
        ...extra,
        url: location.href,
        title: document.title,
        readyState: document.readyState,
        textareas: document.querySelectorAll('textarea').length,
        editable: document.querySelectorAll('[contenteditable=""true""], [contenteditable=""plaintext-only""]').length,
        inputs: document.querySelectorAll('input[type=""text""], input:not([type])').length,
        placeholders: Array.from(document.querySelectorAll('textarea, input')).slice(0, 20).map(el => el.getAttribute('placeholder') || '').filter(Boolean),
        buttons: Array.from(document.querySelectorAll('button, [role=""button""]')).slice(0, 30).map(textOf).filter(Boolean),
        loginHints: /log in|login|sign in|登录|登入/i.test(document.body ? document.body.innerText || '' : '')
    });
    const setNativeValue = (el, value) => {
        const proto = el instanceof HTMLTextAreaElement ? HTMLTextAreaElement.prototype : el instanceof HTMLInputElement ? HTMLInputElement.prototype : null;
        const setter = proto ? Object.getOwnPropertyDescriptor(proto, 'value')?.set : null;
        if (setter) setter.call(el, value);
        else el.value = value;
        el.dispatchEvent(new Event('input', { bubbles: true }));
        el.dispatchEvent(new Event('change', { bubbles: true }));
    };
    const findInput = () => {
        const selectors = [
            'textarea[data-tid=""m4b_input_textarea""]',
            '[data-e2e*=""chat-input"" i]',
            '[data-e2e*=""comment-input"" i]',
            '[data-testid*=""chat-input"" i]',
            '[data-testid*=""comment-input"" i]',
            '[data-e2e*=""comment"" i] textarea',
            '[data-e2e*=""chat"" i] textarea',
            '[data-testid*=""comment"" i] textarea',
            '[data-testid*=""chat"" i] textarea',
            '[placeholder*=""Add comment"" i]',
            'textarea[placeholder*=""message"" i]',
            'textarea[placeholder*=""comment"" i]',
            'textarea[placeholder*=""chat"" i]',
            'textarea[placeholder*=""说"" i]',
            'textarea[placeholder*=""评论"" i]',
            'textarea[placeholder*=""发送"" i]',
            '[data-e2e*=""comment"" i] [contenteditable=""true""]',
            '[data-e2e*=""chat"" i] [contenteditable=""true""]',
            '[data-testid*=""comment"" i] [contenteditable=""true""]',
            '[data-testid*=""chat"" i] [contenteditable=""true""]',
            '[role=""textbox""]',
            '[contenteditable=""true""]',
            '[contenteditable=""plaintext-only""]',
            'textarea',
            'input[type=""text""]'
        ];
        for (const selector of selectors) {
            const found = Array.from(document.querySelectorAll(selector)).filter(visible);
            if (found.length > 0) return found[0];
        }
        return null;
    };
    const findSendButton = (inputEl) => {
        const rect = inputEl.getBoundingClientRect();
        const root = inputEl.closest('[data-e2e], [data-testid], form, [class]')?.parentElement || inputEl.parentElement || document.body;
        const candidates = Array.from(document.querySelectorAll('button, [role=""button""], .cursor-pointer, [class*=""send"" i], [data-e2e*=""send"" i], [data-testid*=""send"" i], [data-e2e*=""post"" i], [data-testid*=""post"" i], [aria-label*=""send"" i], [aria-label*=""post"" i]'))
            .filter(el => visible(el) && !el.disabled && el.getAttribute('aria-disabled') !== 'true' && !el.contains(inputEl));
        return candidates.map(el => {
            const b = el.getBoundingClientRect();
            const text = lowerTextOf(el);
            let score = 0;
            if (root.contains(el)) score += 4;
            if (b.left >= rect.left) score += 1;
            if (b.top >= rect.top - 80 && b.bottom <= rect.bottom + 140) score += 3;
            if (/send|post|comment|chat|发送|发布|评论|聊天|回复/.test(text)) score += 8;
            if (el.querySelector('svg')) score += 1;
            const distance = Math.abs(b.left - rect.right) + Math.abs(b.top - rect.top);
            return { el, score, distance };
        }).sort((a, b) => (b.score - a.score) || (a.distance - b.distance))[0]?.el || null;
    };
    const fireEnter = (el) => {
        for (const type of ['keydown', 'keypress', 'keyup']) {
            el.dispatchEvent(new KeyboardEvent(type, { key: 'Enter', code: 'Enter', keyCode: 13, which: 13, bubbles: true, cancelable: true }));
        }
    };
    try {
        const msg = (input.message || '').trim();
        if (!msg) return JSON.stringify({ success: false, error: 'empty-message', detail: '弹幕内容为空。', debug: describe() });
        const inputEl = findInput();
        if (!inputEl) return JSON.stringify({ success: false, error: 'input-not-found', detail: '没有找到直播间弹幕输入框，请确认账号已登录且直播间聊天区已加载。', debug: describe() });
        inputEl.click();
        inputEl.focus();
        if (inputEl.isContentEditable) {
            inputEl.textContent = '';
            document.execCommand && document.execCommand('insertText', false, msg);
            if (!inputEl.textContent || !inputEl.textContent.includes(msg)) inputEl.textContent = msg;
            inputEl.dispatchEvent(new InputEvent('input', { bubbles: true, inputType: 'insertText', data: msg }));
        } else {
            setNativeValue(inputEl, msg);
        }
        window.__tktlLastCommentSend = {
            message: msg,
            sentBy: '',
            clickedAt: Date.now(),
            error: '',
            detail: '',
            visibleBefore: Array.from(document.querySelectorAll('[data-e2e], [data-testid], [role=""listitem""], li, div, span, p'))
                .filter(el => el !== inputEl && !el.contains(inputEl) && !inputEl.contains(el) && visible(el) && (el.textContent || '').trim().includes(msg)).length
        };
        window.setTimeout(() => {
            try {
                const currentInput = findInput() || inputEl;
                const button = currentInput ? findSendButton(currentInput) : null;
                if (button) {
                    button.click();
                    window.__tktlLastCommentSend.sentBy = 'button-click:' + (textOf(button) || 'icon-button');
                } else if (currentInput) {
                    fireEnter(currentInput);
                    window.__tktlLastCommentSend.sentBy = 'enter-key';
                } else {
                    window.__tktlLastCommentSend.error = 'input-lost-before-click';
                    window.__tktlLastCommentSend.detail = '输入后页面重绘，发送前找不到输入框。';
                }
            } catch (e) {
                window.__tktlLastCommentSend.error = 'scheduled-click-exception';
                window.__tktlLastCommentSend.detail = e && e.message ? e.message : String(e);
            }
        }, 250);
        return JSON.stringify({ success: false, error: 'pending-confirmation', sentBy: 'input-filled', detail: '已输入弹幕并触发发送，正在确认直播间是否出现该消息。', debug: describe({ phase: 'input-filled' }) });
    } catch (e) {
        return JSON.stringify({ success: false, error: 'js-exception', detail: e && e.message ? e.message : String(e), debug: describe() });
    }
})();";
    }

    /// <summary>
    /// Returns a script that must run after the send script in the same page, since it reads
    /// window.__tktlLastCommentSend. On success, sentBy is the recorded send method, such as
    /// 'enter-key' or 'button-click:' plus the button text, or 'message-visible' when nothing was
    /// recorded. Its debug output carries the whole stored send record.
    /// </summary>
    private static string BuildAutoCommentConfirmScript(string message)
    {
        // findInput here repeats the send script's ordered selectors, from chat-specific textareas
        // and editors down to any textarea or text input, and returns the first visible match of
        // the first selector that has any. The baseline was counted with the same element filter,
        // so nesting affects both counts. With visibleBefore 0, a new chat row whose div and inner
        // span both contain the message counts 2, and 2 > 0 gives success. When the stored record
        // is absent or holds a different message, the baseline is 0.
        var messageJson = JsonSerializer.Serialize(new { message }, JsonOptions.CamelCase);
        // Success requires the trimmed message to appear in more visible elements than before the
        // send, counting only elements that are not the input, do not contain it and do not lie
        // inside it. Text still sitting in the box, or an earlier copy, therefore never counts. An
        // error recorded by the scheduled send outranks the generic 'send-not-confirmed'. A
        // cleared input changes only the detail and debug output, never success.
        return @"(() => {
    const input = " + messageJson + @";
    const visible = (el) => {
        if (!el) return false;
        const rect = el.getBoundingClientRect();
        return rect.width > 0 && rect.height > 0;
    };
    const textOf = (el) => ((el && (el.textContent || el.getAttribute('aria-label') || el.getAttribute('title'))) || '').trim();
    const readInputText = (el) => {
        if (!el) return '';
        if (el.isContentEditable) return (el.textContent || '').trim();
        return (el.value || '').trim();
    };
    const describe = (extra = {}) => JSON.stringify({
        ...extra,
        url: location.href,
        title: document.title,
        readyState: document.readyState,
        lastSend: window.__tktlLastCommentSend || null,
        textareas: document.querySelectorAll('textarea').length,
        editable: document.querySelectorAll('[contenteditable=""true""], [contenteditable=""plaintext-only""]').length,
        buttons: Array.from(document.querySelectorAll('button, [role=""button""]')).slice(0, 30).map(textOf).filter(Boolean)
    });
    const findInput = () => {
        const selectors = [
            'textarea[data-tid=""m4b_input_textarea""]',
            '[data-e2e*=""chat-input"" i]',
            '[data-e2e*=""comment-input"" i]',
            '[data-testid*=""chat-input"" i]',
            '[data-testid*=""comment-input"" i]',
            '[data-e2e*=""comment"" i] textarea',
            '[data-e2e*=""chat"" i] textarea',
            '[data-testid*=""comment"" i] textarea',
            '[data-testid*=""chat"" i] textarea',
            '[placeholder*=""Add comment"" i]',
            'textarea[placeholder*=""message"" i]',
            'textarea[placeholder*=""comment"" i]',
            'textarea[placeholder*=""chat"" i]',
            'textarea[placeholder*=""说"" i]',
            'textarea[placeholder*=""评论"" i]',
            'textarea[placeholder*=""发送"" i]',
            '[data-e2e*=""comment"" i] [contenteditable=""true""]',
            '[data-e2e*=""chat"" i] [contenteditable=""true""]',
            '[data-testid*=""comment"" i] [contenteditable=""true""]',
            '[data-testid*=""chat"" i] [contenteditable=""true""]',
            '[role=""textbox""]',
            '[contenteditable=""true""]',
            '[contenteditable=""plaintext-only""]',
            'textarea',
            'input[type=""text""]'
        ];
        for (const selector of selectors) {
            const found = Array.from(document.querySelectorAll(selector)).filter(visible);
            if (found.length > 0) return found[0];
        }
        return null;
    };
    const messageVisibleOutsideInput = (msg, inputEl) => {
        const nodes = Array.from(document.querySelectorAll('[data-e2e], [data-testid], [role=""listitem""], li, div, span, p'))
            .filter(el => el !== inputEl && (!inputEl || (!el.contains(inputEl) && !inputEl.contains(el))) && visible(el));
        const last = window.__tktlLastCommentSend;
        return nodes.filter(el => ((el.textContent || '').trim()).includes(msg)).length > ((last && last.message === msg && last.visibleBefore) || 0);
    };
    try {
        const msg = (input.message || '').trim();
        if (!msg) return JSON.stringify({ success: false, error: 'empty-message', detail: '弹幕内容为空。', debug: describe() });
        const inputEl = findInput();
        if (messageVisibleOutsideInput(msg, inputEl)) {
            return JSON.stringify({ success: true, sentBy: (window.__tktlLastCommentSend && window.__tktlLastCommentSend.sentBy) || 'message-visible', debug: describe({ phase: 'message-visible' }) });
        }
        const currentText = readInputText(inputEl);
        const inputCleared = !currentText;
        const last = window.__tktlLastCommentSend || {};
        if (last.error) {
            return JSON.stringify({ success: false, error: last.error, detail: last.detail || '页面发送动作执行失败。', debug: describe({ phase: 'scheduled-click-error', inputCleared }) });
        }
        return JSON.stringify({
            success: false,
            error: 'send-not-confirmed',
            detail: inputCleared ? '已触发发送且输入框已清空，但页面没有出现刚发送的消息，已按未确认处理。' : '已触发发送，但页面没有确认消息发出，输入框也没有清空。',
            debug: describe({ phase: 'not-confirmed', inputCleared, inputTextLength: currentText.length })
        });
    } catch (e) {
        return JSON.stringify({ success: false, error: 'confirm-js-exception', detail: e && e.message ? e.message : String(e), debug: describe() });
    }
})();";
    }

    /// <summary>
    /// Returns a synchronous script that clicks a Pin button in a product row; its success means
    /// only that the click was dispatched, not that the product became pinned. Rows are tr elements
    /// or product- or item-like elements whose text has no voucher, coupon, promo or discount
    /// wording. A row counts only if it has an enabled button whose whole trimmed text is one of
    /// the three pin labels. The first row containing the product ID wins, then the first
    /// containing the title's first 40 characters; foundBy reads 'product-id', 'title' or 'index'.
    /// </summary>
    private static string BuildDomPinScript(string productId, string title, int productIndex, bool requireExactProductMatch)
    {
        // Negative indexes are clamped to 0, so the script's index check always sees a
        // non-negative value. An index of -1 arrives as 0; with no ID or title hit and exact
        // matching off, it selects the first candidate row if one exists. Empty ID or title
        // strings are falsy in the script and never match.
        var inputJson = JsonSerializer.Serialize(new
        {
            productId,
            title,
            productIndex = Math.Max(0, productIndex),
            requireExactProductMatch
        }, JsonOptions.CamelCase);

        // With requireExactProductMatch set, a miss on both ID and title stops with
        // 'product_row_not_found' before any index is used. Otherwise the index selects among the
        // candidates in document order, and a lone candidate is taken when the index is out of
        // range. debug counts the qualifying rows and their matching buttons. The chosen row is
        // scrolled into view and its first matching button is clicked.
        return @"(() => {
    const input = " + inputJson + @";
    const debug = { productId: input.productId, productIndex: input.productIndex, rows: 0, buttons: 0 };
    try {
        const buttonText = /^(Pin|Pin to top|置顶)$/i;
        const isVoucher = (node) => {
            const text = ((node && node.textContent) || '').toLowerCase();
            return /voucher|coupon|promo|discount|优惠券|折扣券/.test(text);
        };
        const allRows = Array.from(document.querySelectorAll('tr, [data-e2e*=""product""], [class*=""product""], [class*=""Product""], [class*=""item""], [class*=""Item""]'))
            .filter(row => row && row.textContent && !isVoucher(row));
        const candidates = [];
        for (const row of allRows) {
            const text = row.textContent || '';
            const buttons = Array.from(row.querySelectorAll('button, [role=""button""]'))
                .filter(btn => buttonText.test((btn.textContent || '').trim()) && !btn.disabled);
            if (buttons.length === 0) continue;
            debug.rows++;
            debug.buttons += buttons.length;
            const hasProductId = input.productId && text.includes(input.productId);
            const titleKey = (input.title || '').slice(0, 40);
            const hasTitle = titleKey && text.includes(titleKey);
            candidates.push({ row, button: buttons[0], hasProductId, hasTitle });
        }
        let selected = candidates.find(x => x.hasProductId) || candidates.find(x => x.hasTitle);
        if (!selected && input.requireExactProductMatch) {
            return JSON.stringify({ success: false, error: 'product_row_not_found', detail: '没有在页面中找到选中商品 ID/标题对应的商品行。', debug });
        }
        if (!selected && input.productIndex >= 0 && input.productIndex < candidates.length) {
            selected = candidates[input.productIndex];
        }
        if (!selected && candidates.length === 1) {
            selected = candidates[0];
        }
        if (!selected) {
            return JSON.stringify({ success: false, error: 'target_not_found', detail: '没有找到目标商品的置顶按钮。', debug });
        }
        selected.row.scrollIntoView({ block: 'center' });
        selected.button.click();
        return JSON.stringify({ success: true, foundBy: selected.hasProductId ? 'product-id' : selected.hasTitle ? 'title' : 'index', debug });
    } catch (e) {
        return JSON.stringify({ success: false, error: 'js-exception', detail: e && e.message ? e.message : String(e), debug });
    }
})();";
    }

    /// <summary>
    /// Returns an async script whose value is a Promise that resolves to the JSON string. On any
    /// host other than shop.tiktok.com or its subdomains, it stops with 'page_not_found'. After
    /// finding the row it hovers it, waits 120 ms and searches the row for a clickable control,
    /// checking pinned or unpin wording before pin wording because 'pinned' matches both. If none
    /// is found, it clicks a row more or actions control, waits 250 ms and searches visible menus,
    /// then document.body. success is also true when the product is already pinned, or when the row
    /// shows no pinned state 1200 ms after the click; stage and the foundBy suffix distinguish
    /// these cases.
    /// </summary>
    private static string BuildDomPinScriptV2(string productId, string title, int productIndex, bool requireExactProductMatch)
    {
        // The same clamp applies here. The index is used only when exact matching is off and no ID
        // or title match exists, and it must be below the number of collected rows. The debug
        // output carries only the last six characters of the product ID.
        var inputJson = JsonSerializer.Serialize(new
        {
            productId,
            title,
            productIndex = Math.Max(0, productIndex),
            requireExactProductMatch
        }, JsonOptions.CamelCase);

        // Rows come from the row selectors plus the nearest row ancestor of any visible pin or
        // more control, skipping header-like elements that name a product list but show no price,
        // stock or sales wording. Each row must be visible, contain no voucher wording and hold at
        // least 6 normalized characters; duplicates are dropped. An ID match checks the row text
        // and the attributes of descendants that carry data keys or an href. A title scores 100 on
        // its first 40 normalized characters, 80 on its first 24, and otherwise 10 per token. For
        // 'wireless earbuds pro, black', the row text 'wireless earbuds max black' hits three
        // tokens and scores 30, giving 'title-normalized'.
        return @"(async () => {
    const input = " + inputJson + @";
    const idTail = String(input.productId || '').slice(-6);
    const debug = {
        url: location.href,
        shopPage: /(^|\.)shop\.tiktok\.com/i.test(location.hostname),
        frameCount: document.querySelectorAll('iframe, frame').length,
        rowCount: 0,
        productIdTail: idTail,
        productIndex: Number.isFinite(Number(input.productIndex)) ? Number(input.productIndex) : -1,
        productRowFound: false,
        moreButtonFound: false,
        pinButtonFound: false,
        stage: 'start',
        foundBy: '',
        buttons: 0
    };
    const result = (success, error, detail, extra = {}) => JSON.stringify({
        success,
        error: error || '',
        detail: detail || '',
        foundBy: extra.foundBy || debug.foundBy || '',
        stage: extra.stage || debug.stage || error || '',
        url: debug.url,
        shopPage: debug.shopPage,
        frameCount: debug.frameCount,
        rowCount: debug.rowCount,
        productIdTail: debug.productIdTail,
        productIndex: debug.productIndex,
        productRowFound: debug.productRowFound,
        moreButtonFound: debug.moreButtonFound,
        pinButtonFound: debug.pinButtonFound
    });
    try {
        const visible = (el) => {
            if (!el) return false;
            const rect = el.getBoundingClientRect();
            return rect.width > 0 && rect.height > 0;
        };
        const textOf = (el) => String((el && (el.innerText || el.textContent || el.getAttribute('aria-label') || el.getAttribute('title') || el.getAttribute('data-testid') || el.getAttribute('data-e2e'))) || '').trim();
        const normalize = (value) => String(value || '')
            .toLowerCase()
            .replace(/[.…]+/g, '')
            .replace(/\s+/g, ' ')
            .trim();
        const containsPin = (value) => /pin product|add pin|pin to top|set as pinned|pinned|pin|置顶|固定|已置顶/.test(normalize(value));
        const isPinnedText = (value) => /pinned|已置顶|置顶中|取消置顶|unpin/.test(normalize(value));
        const isMoreText = (value) => /more|更多|操作|actions?|\.\.\.|…|⋯|···/i.test(String(value || ''));
        const isVoucher = (node) => /voucher|coupon|promo|discount|优惠券|折扣券/.test(normalize(node && node.textContent));
        const normalizedTitle = normalize(input.title);
        const titlePrefix = normalizedTitle.slice(0, 40);
        const shortTitlePrefix = normalizedTitle.slice(0, 24);
        const titleTokens = normalizedTitle
            .split(/[\s,，。'""“”‘’\-_/|()（）]+/)
            .filter(x => x.length >= 3)
            .slice(0, 8);
        const rowSelectors = [
            'tr',
            '[role=""row""]',
            '[role=""listitem""]',
            'li',
            '[data-e2e*=""product""]',
            '[data-testid*=""product""]',
            '[data-e2e*=""item""]',
            '[data-testid*=""item""]',
            '[class*=""product""]',
            '[class*=""Product""]',
            '[class*=""item""]',
            '[class*=""Item""]'
        ];
        const isChromeOnly = (node) => {
            const text = normalize(node && node.textContent);
            return /all products|product showcase|live products|全部商品|商品橱窗|此直播中的商品|this live/.test(text) &&
                !/sku|库存|price|sold|销量|\$|￥/.test(text);
        };
        const stableRows = () => {
            const selectors = rowSelectors.join(',');
            const rows = [];
            const pushRow = (row) => {
                if (!row || row === document.body || rows.includes(row)) return;
                if (!visible(row) || !row.textContent || isVoucher(row) || isChromeOnly(row)) return;
                const text = normalize(row.textContent);
                if (text.length < 6) return;
                rows.push(row);
            };
            Array.from(document.querySelectorAll(selectors)).forEach(pushRow);
            Array.from(document.querySelectorAll('button, [role=""button""], [aria-label], [title], [data-testid], [data-e2e]'))
                .filter(el => visible(el) && (containsPin(textOf(el)) || isMoreText(textOf(el))))
                .forEach(el => {
                    let row = el.closest(selectors);
                    while (row && row !== document.body && isChromeOnly(row)) {
                        row = row.parentElement ? row.parentElement.closest(selectors) : null;
                    }
                    pushRow(row);
                });
            return rows;
        };
        const idInRow = (row) => {
            const id = String(input.productId || '').trim();
            if (!id) return false;
            const text = row.textContent || '';
            if (text.includes(id)) return true;
            return Array.from(row.querySelectorAll('[data-product-id], [data-id], [data-row-key], [data-key], a[href], [href]'))
                .some(el => Array.from(el.attributes || []).some(attr => String(attr.value || '').includes(id)));
        };
        const titleScore = (row) => {
            const text = normalize(row.textContent || '');
            if (!normalizedTitle) return 0;
            if (titlePrefix && text.includes(titlePrefix)) return 100;
            if (shortTitlePrefix && text.includes(shortTitlePrefix)) return 80;
            const hits = titleTokens.filter(token => text.includes(token)).length;
            return hits * 10;
        };
        const findProductRow = () => {
            const rows = stableRows();
            debug.rowCount = rows.length;
            const byId = rows.find(idInRow);
            if (byId) return { row: byId, foundBy: 'product-id' };
            const byTitle = rows
                .map(row => ({ row, score: titleScore(row) }))
                .filter(item => item.score > 0)
                .sort((a, b) => b.score - a.score)[0];
            if (byTitle) return { row: byTitle.row, foundBy: byTitle.score >= 80 ? 'title-contains' : 'title-normalized' };
            if (input.requireExactProductMatch) return { row: null, foundBy: '' };
            const index = Number(input.productIndex);
            if (Number.isFinite(index) && index >= 0 && index < rows.length) {
                return { row: rows[index], foundBy: 'selected-index' };
            }
            return { row: null, foundBy: '' };
        };
        const clickable = (el) => el && visible(el) && !el.disabled && el.getAttribute('aria-disabled') !== 'true';
        const findPinInside = (root) => {
            const selectors = [
                'button[aria-label*=""Pin"" i]',
                'button[title*=""Pin"" i]',
                'button[aria-label*=""置顶""]',
                'button[title*=""置顶""]',
                '[data-testid*=""pin"" i]',
                '[data-e2e*=""pin"" i]',
                '[aria-label*=""Pin"" i]',
                '[title*=""Pin"" i]',
                '[aria-label*=""置顶""]',
                '[title*=""置顶""]',
                'button',
                '[role=""button""]'
            ];
            const elements = selectors.flatMap(selector => Array.from(root.querySelectorAll(selector)));
            const unique = Array.from(new Set(elements));
            const alreadyPinned = unique.find(el => clickable(el) && isPinnedText(textOf(el)));
            if (alreadyPinned) return { button: alreadyPinned, alreadyPinned: true };
            const pin = unique.find(el => clickable(el) && containsPin(textOf(el)));
            return { button: pin || null, alreadyPinned: false };
        };
        const findMoreButton = (row) => {
            const elements = Array.from(row.querySelectorAll('button, [role=""button""], [aria-label], [title], [data-testid], [data-e2e]'));
            return elements.find(el => clickable(el) && isMoreText(textOf(el))) || null;
        };
        const wait = (ms) => new Promise(resolve => setTimeout(resolve, ms));
        if (!debug.shopPage) {
            return result(false, 'page_not_found', '请先打开 TikTok Shop 直播商品管理页。', { stage: 'page_not_found' });
        }
        const selected = findProductRow();
        if (!selected.row) {
            return result(false, 'product_row_not_found', '没有在当前页面找到选中商品对应的商品行。', { stage: 'product_row_not_found' });
        }
        debug.productRowFound = true;
        debug.foundBy = selected.foundBy;
        selected.row.scrollIntoView({ block: 'center', inline: 'nearest' });
        selected.row.dispatchEvent(new MouseEvent('mouseover', { bubbles: true, view: window }));
        selected.row.dispatchEvent(new MouseEvent('mouseenter', { bubbles: true, view: window }));
        await wait(120);
        let pin = findPinInside(selected.row);
        if (pin.alreadyPinned) {
            debug.pinButtonFound = true;
            return result(true, '', '当前商品已置顶。', { foundBy: selected.foundBy + ':already-pinned', stage: 'already_pinned' });
        }
        if (!pin.button) {
            const more = findMoreButton(selected.row);
            debug.moreButtonFound = Boolean(more);
            if (more) {
                more.click();
                await wait(250);
                const menus = Array.from(document.querySelectorAll('[role=""menu""], [role=""listbox""], [data-e2e*=""menu"" i], [data-testid*=""menu"" i], .semi-portal, .arco-trigger-popup, .tiktok-modal'))
                    .filter(visible).concat(document.body);
                for (const menu of menus) {
                    pin = findPinInside(menu);
                    if (pin.button || pin.alreadyPinned) break;
                }
            }
        }
        if (pin.alreadyPinned) {
            debug.pinButtonFound = true;
            return result(true, '', '当前商品已置顶。', { foundBy: selected.foundBy + ':menu-already-pinned', stage: 'already_pinned' });
        }
        if (!pin.button) {
            return result(false, 'pin_button_not_found', '已找到商品行，但没有找到该行内或更多菜单里的 Pin/置顶按钮。', { stage: 'pin_button_not_found' });
        }
        debug.pinButtonFound = true;
        try {
            pin.button.scrollIntoView({ block: 'center', inline: 'nearest' });
            pin.button.click();
        } catch (clickError) {
            return result(false, 'click_failed', clickError && clickError.message ? clickError.message : String(clickError), { stage: 'click_failed' });
        }
        await wait(1200);
        const after = findPinInside(selected.row);
        if (after.alreadyPinned || isPinnedText(selected.row.textContent || '')) {
            return result(true, '', '商品置顶已确认。', { foundBy: selected.foundBy + ':verified-dom', stage: 'verified' });
        }
        return result(true, '', '已点击置顶，直播间状态请人工确认。', { foundBy: selected.foundBy + ':clicked', stage: 'click_unverified' });
    } catch (e) {
        return result(false, 'js-exception', e && e.message ? e.message : String(e), { stage: 'click_failed' });
    }
})();";
	    }

    /// <summary>
    /// Without a template, builds product_id and room_id as the given strings and op as a number.
    /// With a template, its other properties are kept, and product_id and room_id become JSON
    /// numbers when they parse as a long. So '1729' is written as 1729, while an ID beyond the long
    /// range stays a string. A blank roomId leaves the template's room_id untouched, and op is
    /// always overwritten. Template text that is not a JSON object, such as 'null', an array or
    /// malformed JSON, is returned unchanged, and the IDs and op are then not applied.
    /// </summary>
    private static string BuildBrowserPinPostData(string? template, string productId, string roomId, int op)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["product_id"] = productId,
                ["room_id"] = roomId,
                ["op"] = op
            }, JsonOptions.CamelCase);
        }

        try
        {
            if (JsonNode.Parse(template) is not JsonObject root)
            {
                return template;
            }

            root["product_id"] = long.TryParse(productId, out var numericProductId)
                ? JsonValue.Create(numericProductId)
                : JsonValue.Create(productId);
            if (!string.IsNullOrWhiteSpace(roomId))
            {
                root["room_id"] = long.TryParse(roomId, out var numericRoomId)
                    ? JsonValue.Create(numericRoomId)
                    : JsonValue.Create(roomId);
            }
            root["op"] = op;
            return root.ToJsonString(JsonOptions.CamelCase);
        }
        catch (JsonException)
        {
            return template;
        }
    }
}
