/*
 * Rendering contracts for a chat view: IChatRender takes chat items keyed by message ID, links
 * file controllers so that file items can follow transfers, draws onto a caller-supplied context,
 * and raises events for clicks, context menus and errors; IRender measures plain and emotion-mixed
 * text at a given font size.
 */
namespace SelneVex.Extensions.ChatRendering
{
    using ESPlus.Application.FileTransfering;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using ESPlus.FileTransceiver;

    public interface IChatRender
    {
        event Action<Exception> ExceptionOccured;

        event Action<string, string> CardClicked;

        event Action<string> SnapClicked;

        event Action<string, object> ImageClicked;

        event Action<Point, ChatMessageType, string> ContextMenuCalled;

        /// <summary>
        /// Single-controller overload; the filter is a predicate over transfer projects.
        /// </summary>
        void RegisterFileController(IFileController4Render fileController, Func<ITransferingProject, bool> filter, IFileOperator _fileOperator);

        /// <summary>
        /// Overload that takes separate controllers for sending and for receiving.
        /// </summary>
        void RegisterFileController(IFileController4Render fileController4Send, IFileController4Render fileController4Receive, Func<ITransferingProject, bool> filter, IFileOperator _fileOperator);

        /// <summary>
        /// Takes the drawing context as object, so any platform surface type fits the signature.
        /// </summary>
        void Render(object drawingContext);

        void AddChatItemCard(string msgID, string userID, string cardUserID);

        void AddChatItemFile(string msgID, string userID, string fileTransID, string fileName, ulong fileSize);

        /// <summary>
        /// The optional observable lets an image item follow progress; it defaults to null.
        /// </summary>
        void AddChatItemImage(string msgID, string userID, object image, Size imgSize, IProgressObserverable observerable = null);

        void AddChatItemText(string msgID, string userID, string text, ReferencedChatMessage referenced = null);

        void AddChatItemSnap(string msgID, string userID);

        void AddChatItemSystemMessage(string msg);

        void AddChatItemTime(DateTime dt);

        void RecallChatMessage(string msgID);

        void RemoveChatMessage(string msgID);
    }

    public interface IRender
    {
        Size ComputeStringRenderSize(string str, int fontSize);

        Size ComputeStringRenderSize(string str, int fontSize, int maxWidth);

        Size ComputeTextEmotionRenderSize(int fontSize, Size emotionSize, int maxTextWidth, string contentStr, Dictionary<uint, uint> emotions);
    }
}
