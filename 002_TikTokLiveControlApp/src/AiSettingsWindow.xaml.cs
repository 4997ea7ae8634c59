/*
 * Edits the global AI connection settings. On load, it reads the stored settings and fills each
 * box. On save, it reloads the stored object, copies the boxes into it and writes it back, so any
 * field this window does not show keeps its stored value. Picking an LLM provider puts that
 * provider's default base URL in the base box, and the _loading flag keeps this from happening
 * while Fill sets the boxes. The Ali ASR key box is shown blank when it only repeats the LLM key,
 * and Save turns a blank box back into the LLM key when the provider is Ali-like.
 */
using System.Windows;
using System.Windows.Controls;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App;

public partial class AiSettingsWindow : Window
{
    /// <summary>
    /// True only while Fill copies stored values into the controls.
    /// </summary>
    private bool _loading;

    public AiSettingsWindow()
    {
        InitializeComponent();
        // Settings load on Loaded rather than in the constructor, so the await does not hold up
        // construction and the named controls already exist when Fill runs.
        Loaded += async (_, _) =>
        {
            var settings = await App.Services.AiSettings.LoadAsync();
            Fill(settings);
        };
    }

    private void Fill(AiGlobalSettingsModel s)
    {
        _loading = true;
        s.EnsureDefaults();
        // The label comes from both the stored provider and the stored base URL. For example, a
        // stored provider "qwen" is shown as the Ali preset label.
        LlmProviderBox.Text = NormalizeProviderDisplay(s.LlmProvider, s.GetLlmCompatibleBaseUrl());
        LlmBaseBox.Text = s.GetLlmCompatibleBaseUrl();
        LlmKeyBox.Password = s.GetLlmApiKey();
        LlmRpmBox.Text = s.GetLlmRpm().ToString();
        AliAsrBox.Text = s.AliAsrBaseUrl;
        // The box is left blank when the provider is Ali-like and the Ali key equals the LLM key
        // by ordinal comparison. For example, if both keys are "k1", the box shows empty, and Save
        // restores "k1" from the LLM key.
        AliAsrKeyBox.Password = IsAliProvider(s.LlmProvider) && string.Equals(s.AliApiKey, s.GetLlmApiKey(), StringComparison.Ordinal)
            ? string.Empty
            : s.AliApiKey;
        OssEndpointBox.Text = s.OssEndpoint;
        OssBucketBox.Text = s.OssBucket;
        OssRegionBox.Text = s.OssRegion;
        AccessKeyIdBox.Text = s.AccessKeyId;
        AccessKeySecretBox.Password = s.AccessKeySecret;
        AliAsrRpmBox.Text = s.AliAsrRpm.ToString();
        MiniMaxBaseBox.Text = s.MiniMaxBaseUrl;
        MiniMaxKeyBox.Password = s.MiniMaxApiKey;
        MiniMaxVoiceBox.Text = s.MiniMaxDefaultVoice;
        MiniMaxTtsRpmBox.Text = s.MiniMaxTtsRpm.ToString();
        MiniMaxCloneRpmBox.Text = s.MiniMaxCloneRpm.ToString();
        SelfHostedSignerBaseBox.Text = s.SelfHostedSignerBaseUrl;
        SelfHostedSignerKeyBox.Password = s.SelfHostedSignerApiKey;
        EulerKeyBox.Password = s.EulerStreamApiKey;
        _loading = false;
    }

    private void LlmProviderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fill sets the provider text, which can change the selection. Returning here keeps the
        // stored base URL from being overwritten by a preset default.
        if (_loading)
        {
            return;
        }

        var defaultBaseUrl = GetDefaultBaseUrl(GetSelectedProvider());
        // A custom or unknown provider has no default, so whatever URL the user typed stays.
        if (!string.IsNullOrWhiteSpace(defaultBaseUrl))
        {
            LlmBaseBox.Text = defaultBaseUrl;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var llmProvider = LlmProviderBox.Text.Trim();
        var llmBaseUrl = LlmBaseBox.Text.Trim();
        var llmApiKey = LlmKeyBox.Password;
        var dedicatedAsrKey = AliAsrKeyBox.Password;
        // The stored object is reloaded instead of reusing the one Fill saw, so settings this
        // window never touches are written back unchanged.
        var s = await App.Services.AiSettings.LoadAsync();
        s.EnsureDefaults();
        // Priority is the dedicated box if it is not blank, then the LLM key when the provider is
        // Ali-like, then the stored Ali key. For example, with provider "OpenAI" and a blank box,
        // the stored Ali key is kept.
        var dedicatedAlibabaApiKey = !string.IsNullOrWhiteSpace(dedicatedAsrKey)
            ? dedicatedAsrKey
            : IsAliProvider(llmProvider)
                ? llmApiKey
                : s.AliApiKey;
        s.LlmProvider = llmProvider;
        s.LlmCompatibleBaseUrl = llmBaseUrl;
        s.LlmApiKey = llmApiKey;
        // Text that is not a number keeps the current rate returned by GetLlmRpm.
        s.LlmRpm = int.TryParse(LlmRpmBox.Text, out var llmRpm) ? llmRpm : s.GetLlmRpm();
        // The Ali base URL follows the LLM base URL only for Ali-like providers and only when the
        // URL box is not blank.
        if (IsAliProvider(llmProvider) && !string.IsNullOrWhiteSpace(llmBaseUrl))
        {
            s.AliCompatibleBaseUrl = llmBaseUrl;
        }
        s.AliAsrBaseUrl = AliAsrBox.Text.Trim();
        s.AliApiKey = dedicatedAlibabaApiKey;
        s.OssEndpoint = OssEndpointBox.Text.Trim();
        s.OssBucket = OssBucketBox.Text.Trim();
        s.OssRegion = OssRegionBox.Text.Trim();
        s.AccessKeyId = AccessKeyIdBox.Text.Trim();
        s.AccessKeySecret = AccessKeySecretBox.Password;
        // The same LLM rate box also feeds AliLlmRpm, so both rates stay equal whenever the text
        // parses.
        s.AliLlmRpm = int.TryParse(LlmRpmBox.Text, out var aliLlmRpm) ? aliLlmRpm : s.AliLlmRpm;
        s.AliAsrRpm = int.TryParse(AliAsrRpmBox.Text, out var aliRpm) ? aliRpm : s.AliAsrRpm;
        s.MiniMaxBaseUrl = MiniMaxBaseBox.Text.Trim();
        s.MiniMaxApiKey = MiniMaxKeyBox.Password;
        s.MiniMaxDefaultVoice = MiniMaxVoiceBox.Text.Trim();
        s.MiniMaxTtsRpm = int.TryParse(MiniMaxTtsRpmBox.Text, out var ttsRpm) ? ttsRpm : s.MiniMaxTtsRpm;
        s.MiniMaxCloneRpm = int.TryParse(MiniMaxCloneRpmBox.Text, out var cloneRpm) ? cloneRpm : s.MiniMaxCloneRpm;
        s.SelfHostedSignerBaseUrl = SelfHostedSignerBaseBox.Text.Trim();
        s.SelfHostedSignerApiKey = SelfHostedSignerKeyBox.Password;
        s.EulerStreamApiKey = EulerKeyBox.Password;
        s.EnsureDefaults();
        await App.Services.AiSettings.SaveAsync(s);
        MessageBox.Show(
            "AI 接入配置已保存。看板手动回复和自动弹幕会优先使用已配置的发送通道；任务是否启用 AI 仍在任务配置中设置。",
            "AI 全局接入配置",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        Close();
    }

    private static bool IsAliProvider(string value)
    {
        // This is a case-insensitive substring match, so "Qwen-Max" counts as Ali-like. Null or
        // whitespace input is never Ali-like.
        return !string.IsNullOrWhiteSpace(value)
               && (value.Contains("阿里", StringComparison.OrdinalIgnoreCase)
                   || value.Contains("dashscope", StringComparison.OrdinalIgnoreCase)
                   || value.Contains("qwen", StringComparison.OrdinalIgnoreCase));
    }

    private string GetSelectedProvider()
    {
        // The selected item's content is preferred because an editable ComboBox's Text can still
        // hold the previous value while SelectionChanged runs. When no item is selected, the typed
        // text is used.
        if (LlmProviderBox.SelectedItem is ComboBoxItem item)
        {
            return item.Content?.ToString() ?? string.Empty;
        }

        return LlmProviderBox.Text.Trim();
    }

    private static string GetDefaultBaseUrl(string provider)
    {
        // Only exact preset labels, after trimming, have defaults. Any other value yields empty.
        return provider.Trim() switch
        {
            "OpenAI" => "https://api.openai.com/v1",
            "阿里百炼" => "https://dashscope.aliyuncs.com/compatible-mode/v1",
            "DeepSeek" => "https://api.deepseek.com/v1",
            "OpenRouter" => "https://openrouter.ai/api/v1",
            "本地兼容服务" => "http://localhost:1234/v1",
            _ => string.Empty
        };
    }

    private static string NormalizeProviderDisplay(string provider, string baseUrl)
    {
        // Checks run in order and the first match wins. The Ali check comes first, so provider
        // "qwen" with an OpenAI URL still maps to the Ali label. The URL checks also label a blank
        // provider.
        if (IsAliProvider(provider) || baseUrl.Contains("dashscope.aliyuncs.com", StringComparison.OrdinalIgnoreCase))
        {
            return "阿里百炼";
        }

        if (provider.Contains("OpenAI", StringComparison.OrdinalIgnoreCase) || baseUrl.Contains("api.openai.com", StringComparison.OrdinalIgnoreCase))
        {
            return "OpenAI";
        }

        if (provider.Contains("DeepSeek", StringComparison.OrdinalIgnoreCase) || baseUrl.Contains("api.deepseek.com", StringComparison.OrdinalIgnoreCase))
        {
            return "DeepSeek";
        }

        if (provider.Contains("OpenRouter", StringComparison.OrdinalIgnoreCase) || baseUrl.Contains("openrouter.ai", StringComparison.OrdinalIgnoreCase))
        {
            return "OpenRouter";
        }

        if (baseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) || baseUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            return "本地兼容服务";
        }

        // A blank provider with an unrecognised URL gets the custom label. Otherwise the raw
        // provider text is shown as it is.
        return string.IsNullOrWhiteSpace(provider) ? "自定义兼容" : provider;
    }
}
