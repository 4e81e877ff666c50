/*
 * Contracts for a chat view that paints its own items. IChatRender takes items through AddChatItem
 * methods and raises click and context-menu events; ISysRender supplies drawing and measuring
 * primitives; IRenderDataProvider answers names, images and save paths by ID; IChatControl is the
 * host surface reporting mouse, size and scroll changes. Images, drawing contexts and graphics are
 * typed object, so either WinRenderType can pass its own kinds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ESPlus.FileTransceiver;
using ESPlus.Application.FileTransfering;

namespace SelneVex.Extensions.ChatRendering
{
    public interface IRenderDataProvider
    {
        string GetSpeakerDisplayName(string speakerID);
        string GetUserName(string userID);
        object GetUserHeadImage(string userID);
        object GetImageOfFileType(string fileExtendName);
        object GetImageOfSendFailed();
        object GetImageOfVideoCall();
        object GetImageOfAudioCall();
        string GetFilePathToSave(string fileName);
        /// <summary>
        /// Emotions are keyed by int here, while the text-with-emotion calls take a
        /// Dictionary&lt;uint, uint&gt;, so keys must be converted between the two.
        /// </summary>
        Dictionary<int, object> GetEmotions();
    }

    public interface IChatRender : IDisposable
    {
        ISysRender SysRender { get; }
        event Action<Exception> ExceptionOccured;
        event Action<string, string> CardClicked;
        event Action<string> SnapClicked;
        event Action<string, object> ImageClicked;
        event Action<string, object> AudioMessageClicked;
        event Action<string> HeadImageClicked;
        event Action<string> CommunicateClicked;
        event Action<Point, ChatMessageType, string> ContextMenuCalled;
        event Action<Point, string> HeadImageContextMenuCalled;
        event Action<ChatMessageType, string> ChatItemClicked;
        /// <summary>
        /// This overload takes one file controller; the next takes one for sending and one for
        /// receiving. Both take a predicate on ITransferingProject and an IFileOperator.
        /// </summary>
        void RegisterFileController(IFileController4Render fileController, Func<ITransferingProject, bool> filter, IFileOperator _fileOperator);
        void RegisterFileController(IFileController4Render fileController4Send, IFileController4Render fileController4Receive, Func<ITransferingProject, bool> filter, IFileOperator _fileOperator);

        void Render(object drawingContext);
        void SetComputeGraphics(object _computeGraphics);

        /// <summary>
        /// Each AddChatItem method ends with an optional int? index defaulting to null; msgID is
        /// the same string RecallChatMessage and RemoveChatMessage later take.
        /// </summary>
        void AddChatItemCard(string msgID, string userID, string cardUserID, int? index = null);
        void AddChatItemFile(string msgID, string userID, string fileName, ulong fileSize, FileTransState state, int? index = null, bool offline=true);

        /// <summary>
        /// imgSize comes from the caller; the progress observable is optional and defaults to null.
        /// </summary>
        void AddChatItemImage(string msgID, string userID, object image, Size imgSize, IProgressObserverable observerable=null, int? index = null);
        void AddChatItemGif(string msgID, string userID, GifImage gifInfo, int? index = null);
        void AddChatItemText(string msgID, string userID, string text, ReferencedChatMessage referenced = null, Color? textColor = null, int? index = null);
        void AddChatItemSnap(string msgID, string userID, int? index = null);
        void AddChatItemAudio(string msgID, string userID, int audioMessageSecs, object audioMessage, int? index = null);
        void AddChatItemMedia(string msgID, string userID, string duration, bool isAudioCommunicate, int? index = null);
        /// <summary>
        /// System messages and time stamps take no msgID or userID, unlike the other AddChatItem
        /// methods.
        /// </summary>
        void AddChatItemSystemMessage(string msg, int? index = null);
        void AddChatItemTime(DateTime dt, int? index = null);
        /// <summary>
        /// Takes any IChatItem, so a custom item must implement the whole IChatItem drawing and
        /// mouse contract.
        /// </summary>
        void AddChatItemCustomized(IChatItem item, int? index = null);
        void RecallChatMessage(string msgID);       
        void RecallChatMessage(string msgID, string operatorName);
        void RemoveChatMessage(string msgID);
        void ChangeChatItemTextColor(string userID, Color? color);

        void StartPlayAudioMessageAnimation(string msgID);
        /// <summary>
        /// msgID defaults to null here, while StartPlayAudioMessageAnimation requires one.
        /// </summary>
        void StopPlayAudioMessageAnimation(string msgID=null);
        bool IsPlayingAudioMessageAnimation(string msgID);

        string GetSelectedText();
        void ClearSelText();
    }

    public interface IFileOperator
    {
        void OpenFile(string msgID);
        void OpenFolder(string msgID);
        void TurnOfflineSendFile(string filePath);
    }

    public enum WinRenderType { WPF, Winform }

    public interface IRender
    {
        /// <summary>
        /// The second overload adds a maxWidth limit; the emotion variant also takes font name,
        /// emotion size, max text width and the emotion map.
        /// </summary>
        Size ComputeStringRenderSize(string str, int fontSize);
        Size ComputeStringRenderSize(string str, int fontSize, int maxWidth);
        Size ComputeTextEmotionRenderSize(string fontName, int fontSize, Size emotionSize, int maxTextWidth, string contentStr, Dictionary<uint, uint> emotions);
    }

    public interface ISysRender : IRender
    {
        void SetDrawingContext(object drawingContext);
        void SetComputeGraphics(object _computeGraphics);
        void FillRectangle(Color color, Rectangle rectangle);

        void FillEllipse(Color color, Point center, int radiusX, int radiusY);
        void DrawImage(object image, Rectangle rectangle);
        void DrawString(Color color, Point position, string str, int emSize, int maxWidth = 0, string fontName = null);

        void FillTriangle(Color color, Point pt1, Point pt2, Point pt3);
        /// <summary>
        /// DrawArc takes a radius with start and end points only, while FillArc also takes a
        /// center.
        /// </summary>
        void DrawArc(Color color, int radius, Point arcStart, Point arcEnd, bool clockwise);
        void FillArc(Color color, int radius, Point center, Point arcStart, Point arcEnd, bool clockwise);

        void RenderTextEmotion(Color backgroundColor, Color fontColor, Point position, string fontName, int fontSize, Size emotionSize, int maxTextWidth, string contentStr, Dictionary<uint, uint> emotions);

        /// <summary>
        /// Unlike RenderTextEmotion, this returns a string and takes the selection's start and end
        /// points plus a selection background color.
        /// </summary>
        string RenderTextEmotionSelected(Color color, Point position, string fontName, int fontSize, Size emotionSize, int maxTextWidth, string contentStr, Dictionary<uint, uint> emotions, Point SelectionStart, Point SelectionEnd, Color selectionBack);
    }
    /// <summary>
    /// The host surface reports its size, mouse events and vertical scroll; callers can ask it to
    /// repaint or set the total content height.
    /// </summary>
    public interface IChatControl
    {
        Size RenderSize { get; }
        event Action<Point> WhenMouseMove;
        event Action<Point> WhenMouseLeave;
        event Action<bool, Point> WhenMouseDown;
        event Action<bool, Point> WhenMouseUp;
        event Action<Size> RenderSurfaceSizeChanged;
        event Action<int> RenderSurfaceYScrollChanged;

        void InvalidateSurface();
        void SetRenderTotalHeight(int totalHeight);
    }

    public enum ChatControlCursors { Arrow, Hand, Wait }
}
