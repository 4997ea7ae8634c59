using System.Text.Json;
using System.Text.Json.Nodes;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Tests.Core;

public class TaskSaveDtoTests
{
    /// <summary>
    /// Every section gets a non-default value, so a field dropped on save or load fails an
    /// assertion instead of matching its default.
    /// </summary>
    private static LiveTaskModel CreateTask()
    {
        var task = new LiveTaskModel { Name = "晚场", TaskName = "晚场", AccountId = "acc-1", AccountName = "主号" };
        task.LegacyConfig.Video.VideoPath = "/media/loop.mp4";
        task.LegacyConfig.Video.VideoBitrateKbps = 3200;
        task.LegacyConfig.Audio.AudioPath = "/media/voice.mp3";
        task.LegacyConfig.AiVoice.Enabled = true;
        task.LegacyConfig.AiVoice.VoiceId = "voice-7";
        task.LegacyConfig.EventReply.CommentHint = "回答评论";
        task.LegacyConfig.EventReply.MinGiftDiamonds = 99;
        task.StreamInfo.RtmpUrl = "rtmp://push.example.test/live";
        task.StreamInfo.StreamKey = "key-1";
        return task;
    }

    [Fact]
    public void Saved_task_keeps_its_settings_through_json()
    {
        // This is a full round trip through System.Text.Json. Only public, serializable members of
        // the save DTO survive it.
        var json = JsonSerializer.Serialize(LegacyStreamTaskSaveDto.FromTask(CreateTask()));

        var task = JsonSerializer.Deserialize<LegacyStreamTaskSaveDto>(json)!.ToTask();

        Assert.Equal("晚场", task.Name);
        Assert.Equal("acc-1", task.AccountId);
        Assert.Equal("/media/loop.mp4", task.LegacyConfig.Video.VideoPath);
        Assert.Equal(3200, task.LegacyConfig.Video.VideoBitrateKbps);
        Assert.Equal("/media/voice.mp3", task.LegacyConfig.Audio.AudioPath);
        Assert.True(task.LegacyConfig.AiVoice.Enabled);
        // Enabling the legacy AI voice must also show on the task's own AiVoice settings after
        // load.
        Assert.True(task.AiVoice.EnableAiVoice);
        Assert.Equal("voice-7", task.AiVoice.VoiceId);
        // The hint is written as CommentHint and read back as CommentPrompt. Likewise
        // MinGiftDiamonds comes back as GiftThresholdDiamond, so both names must stay mapped to
        // the same value.
        Assert.Equal("回答评论", task.LegacyConfig.EventReply.CommentPrompt);
        Assert.Equal(99, task.LegacyConfig.EventReply.GiftThresholdDiamond);
        Assert.Equal("key-1", task.StreamKey);
    }

    [Fact]
    public void Older_file_without_legacy_config_is_rebuilt_from_flat_fields_and_ai_config()
    {
        var node = JsonNode.Parse(JsonSerializer.Serialize(LegacyStreamTaskSaveDto.FromTask(CreateTask())))!.AsObject();
        // A null LegacyConfig stands for a file saved without that section. ToTask must then
        // rebuild it from the flat fields and the AI config.
        node["LegacyConfig"] = null;

        var task = JsonSerializer.Deserialize<LegacyStreamTaskSaveDto>(node.ToJsonString())!.ToTask();

        Assert.Equal("/media/loop.mp4", task.LegacyConfig.Video.VideoPath);
        Assert.Equal("/media/voice.mp3", task.LegacyConfig.Audio.AudioPath);
        Assert.True(task.LegacyConfig.AiVoice.Enabled);
        Assert.Equal("voice-7", task.LegacyConfig.AiVoice.VoiceId);
        Assert.Equal("回答评论", task.LegacyConfig.EventReply.CommentHint);
    }

    [Fact]
    public void Stream_task_from_model_carries_account_and_stream_info()
    {
        var model = CreateTask();
        model.RtmpUrl = "rtmp://push.example.test/live";
        model.StreamKey = "key-1";

        var legacy = StreamTask.FromModel(model, new AccountModel { Id = "acc-1", Username = "@host" }, "/tmp/webview", "https://shop.example.test");

        // The FFmpeg URL joins RtmpUrl and StreamKey with one slash.
        Assert.Equal("rtmp://push.example.test/live/key-1", legacy.StreamInfo!.GetFFmpegUrl());
        // The leading "@" of the account username is dropped.
        Assert.Equal("host", legacy.Account!.Username);
        // The WebView profile path ends in the account id, so each account gets its own profile
        // folder.
        Assert.EndsWith("acc-1", legacy.Account.WebViewProfilePath);
        Assert.True(legacy.AIConfig!.EnableAiVoice);
    }
}
