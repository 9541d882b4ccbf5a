namespace ZALNEVIK.Core.Presentations;

/// <summary>A slide is a still photo, a video clip or a title card.</summary>
public enum SlideKind { Photo, Video, Message }
