namespace AionMeter;

// ---------------------------------------------------------
// 描述一版发行物的元信息。
// 字段语义：
//   version     —— 发行版本号
//   url         —— 发行物下载直链
//   sha256      —— 发行物摘要
//   size        —— 字节数
//   notes       —— 更新说明
//   publishedUtc —— 发布时间
// ---------------------------------------------------------
public sealed record NexusRelease(
    string Version,
    string Url,
    string Sha256,
    long Size,
    string Notes,
    DateTimeOffset PublishedUtc);
