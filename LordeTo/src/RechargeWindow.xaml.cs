/*
 * A WPF recharge dialog where the user picks a card from one of three tabs (monthly, point and
 * exclusive), a payment method and, for exclusive cards, a game and server; it then builds an
 * order code, sends it through DllApi.SendRequest and shows the QR code that comes back. The
 * constructor creates the card collections and subscribes to the static TcpClientHandler events
 * for price config and QR URLs; OnClosed removes those subscriptions. The Loaded handler centres
 * the window on its owner, picks the starting tab, hooks the card radio buttons and requests
 * prices. Checking a card, a payment method or a server for an exclusive card calls
 * TriggerRecharge, which reads SelectedCard, selectedGame, selectedServerOriginal and the current
 * config. Dragging the title bar moves this window and its owner by the same offset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LordeTo.Models;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using System.Drawing;
using System.IO;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Diagnostics;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

namespace LordeTo
{
    public partial class RechargeWindow : Window
    {
        /// <summary>
        /// Drag state, set in TitleBar_MouseLeftButtonDown and read by OnMouseMove. It holds the
        /// screen point of the press and the start positions of both windows, so each move sets
        /// positions from the total offset instead of adding up small deltas.
        /// </summary>
        private bool isDragging;
        private Point startPoint;
        private Point startWindowPoint;
        private Point startMainWindowPoint;
        /// <summary>
        /// Owner passed to the constructor. OnMouseMove moves it along with this window, so it must
        /// not be null when a drag starts.
        /// </summary>
        private Window mainWindow;
        /// <summary>
        /// Radio button that raised the latest card Checked event. GetSelectedCardInfo walks up its
        /// visual parents to find the tab and reads its grid column.
        /// </summary>
        private RadioButton lastSelectedCard;
        private RechargeCardItem _selectedCard;
        /// <summary>
        /// Raised by TriggerRecharge with the card type, index, price, payment type, title and
        /// duration, before the order code is built and sent.
        /// </summary>
        public event EventHandler<RechargeEventArgs> RechargeRequested;
        /// <summary>
        /// Game and server chosen in the exclusive tab. selectedServer is only for display;
        /// selectedServerOriginal is the full trimmed server entry, which is what goes into
        /// exclusive order codes.
        /// </summary>
        private string selectedGame = "";
        private string selectedServer = "";
        private string selectedServerOriginal = "";
        /// <summary>
        /// Created once in the constructor. UpdateCardPrices overwrites the first four items of
        /// each collection when a config arrives, and GetCardByTypeAndIndex indexes them by type 1,
        /// 2 or 3.
        /// </summary>
        public RechargeCardCollection MonthlyCards { get; private set; }
        public RechargeCardCollection PointCards { get; private set; }
        public RechargeCardCollection ExclusiveCards { get; private set; }
        /// <summary>
        /// Setting a different card clears IsSelected on the old card, marks the new one and shows
        /// its price as the order amount; setting null shows 0. Assigning the card that is already
        /// selected does nothing, so the amount is not refreshed in that case.
        /// </summary>
        public RechargeCardItem SelectedCard
        {
            get => _selectedCard;
            set
            {
                if (_selectedCard != value)
                {
                    // 取消之前选中卡的状态
                    if (_selectedCard != null)
                    {
                        _selectedCard.IsSelected = false;
                    }

                    _selectedCard = value;

                    // 设置新选中卡的状态
                    if (_selectedCard != null)
                    {
                        _selectedCard.IsSelected = true;
                        UpdateOrderAmount(_selectedCard.Price);
                    }
                    else
                    {
                        UpdateOrderAmount(0);
                    }
                }
            }
        }

        /// <summary>
        /// SearchGame_Click filters this list and restores it when the search box is empty, so it
        /// must already hold the full game list before a search runs.
        /// </summary>
        public ObservableCollection<GameNameItem> originalGameList;


        /// <summary>
        /// Only the collections and the static event subscriptions are set up here. Positioning,
        /// the tab choice, hooking the card buttons and the price request wait for Loaded, when the
        /// window size and the visual tree of the card buttons are available.
        /// </summary>
        public RechargeWindow(Window owner, bool showExclusive = false)
        {
            InitializeComponent();

            // 设置窗口所有者
            mainWindow = owner;
            // With Owner set, OnClosed and CloseButton_Click can check it for a MainWindow and
            // hide its mask layer.
            Owner = owner;

            // 注册到UIScaleManager
            UIScaleManager.Instance.RegisterWindow(this);

            // 初始化最大尺寸，确保等于虚拟屏幕尺寸
            MaxHeight = SystemParameters.VirtualScreenHeight;
            MaxWidth = SystemParameters.VirtualScreenWidth;

            // 初始化充值卡集合
            MonthlyCards = RechargeCardCollection.CreateMonthlyCards();
            PointCards = RechargeCardCollection.CreatePointCards();
            ExclusiveCards = RechargeCardCollection.CreateExclusiveCards();

            // 添加价格配置变化的订阅
            TcpClientHandler.OnPriceConfigUpdated += OnPriceConfigUpdated;
            // Both are static events, so they keep a reference to this window until OnClosed
            // removes the handlers; without that, a closed window would still get config and QR
            // updates.
            TcpClientHandler.QRCodeUrlReceived += OnQRCodeUrlReceived;

            // 在窗口显示之前设置位置
            Loaded += (s, e) =>
            {
                // 计算窗口位置，使其在主窗口中央
                double left = owner.Left + (owner.Width - Width) / 2;
                // Centres on the owner, e.g. owner Left 100 and Width 1000 with this Width 600
                // gives 100 + (1000 - 600) / 2 = 300.
                double top = owner.Top + (owner.Height - Height) / 2;

                Left = left;
                Top = top;

                // 设置初始加载状态
                LoadingText.Text = "正在生成二维码...";
                // The loading text stays visible until OnQRCodeUrlReceived gets an image and
                // collapses it.
                LoadingText.Visibility = Visibility.Visible;

                // 执行打开动画
                var storyboard = (Storyboard)FindResource("WindowOpenAnimation");
                storyboard.Begin(this);

                // 如果需要直接显示独享充值
                if (showExclusive)
                {
                    // The tab button is checked and the content visibility is also set directly
                    // here.
                    ExclusiveButton.IsChecked = true;
                    MonthlyCardContent.Visibility = Visibility.Collapsed;
                    PointCardContent.Visibility = Visibility.Collapsed;
                    ExclusiveContent.Visibility = Visibility.Visible;
                }
                else
                {
                    // 默认显示包月卡
                    MonthlyCardButton.IsChecked = true;
                    MonthlyCardContent.Visibility = Visibility.Visible;
                    PointCardContent.Visibility = Visibility.Collapsed;
                    ExclusiveContent.Visibility = Visibility.Collapsed;
                }

                // 添加卡片选择事件
                AddCardSelectionHandlersForContent(MonthlyCardContent);
                // All three areas are hooked here, and each tab handler hooks its area again. That
                // is harmless because AddCardSelectionHandlersForContent removes the handler
                // before adding it.
                AddCardSelectionHandlersForContent(PointCardContent);
                AddCardSelectionHandlersForContent(ExclusiveContent);

                UpdateUserInfo();
                // 请求价格配置
                RequestPriceConfig();

                // Makes this window the binding source for its public properties, such as the
                // three card collections.
                DataContext = this;
            };

        }

        // 窗口关闭时关闭遮罩层
        protected override void OnClosed(EventArgs e)
        {
            // Runs on every close path, including the one started by PlayCloseAnimation, so the
            // owner's mask is hidden even when the window is closed without CloseButton_Click.
            base.OnClosed(e);
            // 关闭遮罩层
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }

            // 取消订阅价格配置变化事件
            TcpClientHandler.OnPriceConfigUpdated -= OnPriceConfigUpdated;
            TcpClientHandler.QRCodeUrlReceived -= OnQRCodeUrlReceived;
        }

        /// <summary>
        /// Turns the window-relative press position into a screen point and captures the mouse, so
        /// moves outside the window still reach OnMouseMove until the button is released.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                isDragging = true;
                startPoint = e.GetPosition(null);
                startPoint = PointToScreen(startPoint);
                startWindowPoint = new Point(Left, Top);
                startMainWindowPoint = new Point(mainWindow.Left, mainWindow.Top);
                CaptureMouse();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPoint = e.GetPosition(null);
                currentPoint = PointToScreen(currentPoint);
                // Example: a press at (500,300) and a current point of (520,290) give an offset of
                // (20,-10). A window that started at (300,200) goes to (320,190), and the owner
                // shifts by the same offset.
                Vector offset = currentPoint - startPoint;

                Left = startWindowPoint.X + offset.X;
                Top = startWindowPoint.Y + offset.Y;

                mainWindow.Left = startMainWindowPoint.X + offset.X;
                mainWindow.Top = startMainWindowPoint.Y + offset.Y;
            }
        }

        /// <summary>
        /// Ends any drag and releases capture on every left-button release over the window, not
        /// only after a title bar press.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            isDragging = false;
            ReleaseMouseCapture();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 关闭窗口时关闭遮罩层
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }

            PlayCloseAnimation();
        }

        // 关闭动画
        private void PlayCloseAnimation()
        {
            var storyboard = (Storyboard)FindResource("WindowCloseAnimation");
            // Close is called only when the animation finishes so that the animation stays
            // visible; OnClosed then does the cleanup.
            storyboard.Completed += (s, _) => Close();
            storyboard.Begin(this);
        }

        // 充值卡点击事件处理
        private void RechargeCard_Click(object sender, MouseButtonEventArgs e)
        {
            // 充值由TriggerRecharge方法处理
            MessageBox.Show("充值功能开发中...", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // 处理RadioButton选中状态
        private void AddCardSelectionHandlers()
        {
            // 为每个RadioButton添加Checked事件
            AddCardSelectionHandlersForContent(MonthlyCardContent);
            AddCardSelectionHandlersForContent(PointCardContent);
            AddCardSelectionHandlersForContent(ExclusiveContent);
        }

        // 为指定内容区域的RadioButton添加事件处理
        private void AddCardSelectionHandlersForContent(DependencyObject content)
        {
            // 收集所有radio按钮
            var radioButtons = FindVisualChildren<RadioButton>(content).ToList();

            // Walks the whole visual subtree of the area and hooks RadioButton_Checked only on
            // buttons in the three card groups, leaving the game, server and payment buttons
            // alone. Removing the handler before adding it means repeat calls for the same area
            // leave exactly one handler on each button.
            foreach (var radioButton in radioButtons)
            {
                // 确保是充值卡对应的RadioButton
                if (radioButton.GroupName == "MonthlyCards" ||
                    radioButton.GroupName == "PointCards" ||
                    radioButton.GroupName == "ExclusiveCards")
                {
                    // 先移除可能重复的事件处理器
                    radioButton.Checked -= RadioButton_Checked;
                    // 添加事件处理器
                    radioButton.Checked += RadioButton_Checked;
                }
            }
        }

        // RadioButton选中事件处理
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Buttons whose DataContext is not a RechargeCardItem are ignored. The SelectedCard
            // setter already updates the amount, but it returns early for the same card, so the
            // explicit UpdateOrderAmount covers a re-check. TriggerRecharge then builds and sends
            // the order.
            lastSelectedCard = sender as RadioButton;
            var card = lastSelectedCard?.DataContext as RechargeCardItem;

            if (card != null)
            {
                SelectedCard = card;
                UpdateOrderAmount(card.Price);
                TriggerRecharge();
            }
            else
            {
            }
        }

        // 根据类型和索引获取充值卡
        public RechargeCardItem GetCardByTypeAndIndex(int type, int index)
        {
            // Types 1, 2 and 3 select the monthly, point and exclusive collections. An unknown
            // type or an index outside the collection returns null, e.g. (2, 4) on a four-item
            // point list.
            if (type == 1 && index >= 0 && index < MonthlyCards.Count)
            {
                return MonthlyCards[index];
            }
            else if (type == 2 && index >= 0 && index < PointCards.Count)
            {
                return PointCards[index];
            }
            else if (type == 3 && index >= 0 && index < ExclusiveCards.Count)
            {
                return ExclusiveCards[index];
            }
            return null;
        }

        // 为了支持查找可视化树中的特定类型的元素
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Depth-first and pre-order: a matching child is yielded before its own descendants,
            // and matches are still searched into, so nested matches are returned too. Because it
            // uses yield, callers such as FirstOrDefault stop the walk at the first hit. A null
            // root yields nothing.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the price back from the card's visuals: the first 16-point TextBlock whose text
        /// parses as a decimal. It returns 0 when no card is chosen, no such TextBlock exists or
        /// the text does not parse; "30" gives 30, while text with a currency sign fails and gives
        /// 0.
        /// </summary>
        private decimal GetSelectedCardAmount()
        {
            if (lastSelectedCard != null)
            {
                // 从选中卡片中找到价格文本
                var priceTextBlock = FindVisualChildren<TextBlock>(lastSelectedCard)
                    .FirstOrDefault(tb => tb.FontSize == 16);

                if (priceTextBlock != null && decimal.TryParse(priceTextBlock.Text, out decimal amount))
                {
                    return amount;
                }
            }

            return 0;
        }


        private void MonthlyCardButton_Checked(object sender, RoutedEventArgs e)
        {
            // Each tab handler shows its own area, collapses the other two and hooks that area's
            // card buttons again.
            MonthlyCardContent.Visibility = Visibility.Visible;
            PointCardContent.Visibility = Visibility.Collapsed;
            ExclusiveContent.Visibility = Visibility.Collapsed;

            // 为包月卡内容添加事件
            AddCardSelectionHandlersForContent(MonthlyCardContent);
        }

        private void PointCardButton_Checked(object sender, RoutedEventArgs e)
        {
            MonthlyCardContent.Visibility = Visibility.Collapsed;
            PointCardContent.Visibility = Visibility.Visible;
            ExclusiveContent.Visibility = Visibility.Collapsed;

            // 为点卡内容添加事件
            AddCardSelectionHandlersForContent(PointCardContent);
        }

        private void ExclusiveButton_Checked(object sender, RoutedEventArgs e)
        {
            MonthlyCardContent.Visibility = Visibility.Collapsed;
            PointCardContent.Visibility = Visibility.Collapsed;
            ExclusiveContent.Visibility = Visibility.Visible;

            // 为独享充值内容添加事件
            AddCardSelectionHandlersForContent(ExclusiveContent);

            // Deferred to Loaded priority so the game buttons exist before the search. If no game
            // is checked, the first game button in visual order is checked, so a game is chosen as
            // the exclusive tab opens whenever the list has an entry.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // 查找游戏选择区域中已选中的游戏
                var checkedGame = FindVisualChildren<RadioButton>(GameNameGrid)
                    .FirstOrDefault(rb => rb.GroupName == "GameSelection" && rb.IsChecked == true);

                if (checkedGame == null)
                {
                    // 如果没有选中任何游戏,选中第一个
                    var firstGame = FindVisualChildren<RadioButton>(GameNameGrid)
                        .FirstOrDefault(rb => rb.GroupName == "GameSelection");
                    if (firstGame != null)
                    {
                        firstGame.IsChecked = true;
                    }
                }
            }), DispatcherPriority.Loaded);
        }

        // 请求价格配置
        private void RequestPriceConfig()
        {
            // 发送充值配置请求
            DllApi.SendRequest(8001, 8876, 3, 0, string.Empty, null, -1);
            // 发送服务端充值配置请求
            DllApi.SendRequest(3001, 8876, 92, 0, "", null, -1);
        }

        // 访问价格配置的事件处理
        internal void OnPriceConfigUpdated(object sender, TcpClientHandler.RechargePriceConfig config)
        {
            // A null config is ignored. After prices and payment options are refreshed, the amount
            // is shown again because the selected card's Price may have changed, and the
            // SelectedCard setter only updates it when the card changes. Controls are touched
            // directly without the Dispatcher, so this relies on being raised on the UI thread;
            // any exception is swallowed and earlier values stay.
            if (config == null)
            {
                return;
            }

            try
            {
                UpdateCardPrices(config);
                UpdatePaymentMethods(config.AllowedPaymentMethod);

                // 如果已经选中了某张卡,更新订单金额
                if (SelectedCard != null)
                {
                    UpdateOrderAmount(SelectedCard.Price);
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Returns 0 instead of throwing DivideByZeroException, e.g. (30, 0) gives 0 and (30, 10)
        /// gives 3.
        /// </summary>
        private static decimal SafeDivide(decimal numerator, decimal denominator)
        {
            return denominator == 0 ? 0 : numerator / denominator;
        }

        // 更新充值卡价格
        private void UpdateCardPrices(TcpClientHandler.RechargePriceConfig config)
        {
            // Each collection is updated only when its config section exists and it has at least
            // four items. Items past index 3 keep their values.
            if (config == null) return;

            // 空值检查
            if (config.MonthlyCard != null && MonthlyCards != null && MonthlyCards.Count >= 4)
            {
                // Duration holds the day count as text. AveragePrice is the cost per 30 days:
                // Price / days * 30, e.g. 90 over 90 days gives 90 / 90 * 30 = 30, and 0 days
                // gives 0 through SafeDivide. Bonus days for monthly items come from RawData keys
                // "1" to "4".
                MonthlyCards[0].Price = config.MonthlyCard.Monthly;
                MonthlyCards[0].OriginalPrice = config.MonthlyCard.Monthly * 1.5m; // 假设原价是当前价格的1.5倍
                MonthlyCards[0].Duration = config.MonthlyCard.MonthlyDays.ToString();
                MonthlyCards[0].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "1");
                MonthlyCards[0].AveragePrice = SafeDivide(config.MonthlyCard.Monthly, config.MonthlyCard.MonthlyDays) * 30;

                MonthlyCards[1].Price = config.MonthlyCard.Quarterly;
                MonthlyCards[1].OriginalPrice = config.MonthlyCard.Quarterly * 1.5m;
                MonthlyCards[1].Duration = config.MonthlyCard.QuarterlyDays.ToString();
                MonthlyCards[1].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "2");
                MonthlyCards[1].AveragePrice = SafeDivide(config.MonthlyCard.Quarterly, config.MonthlyCard.QuarterlyDays) * 30;

                MonthlyCards[2].Price = config.MonthlyCard.HalfYear;
                MonthlyCards[2].OriginalPrice = config.MonthlyCard.HalfYear * 1.5m;
                MonthlyCards[2].Duration = config.MonthlyCard.HalfYearDays.ToString();
                MonthlyCards[2].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "3");
                MonthlyCards[2].AveragePrice = SafeDivide(config.MonthlyCard.HalfYear, config.MonthlyCard.HalfYearDays) * 30;
                MonthlyCards[3].Price = config.MonthlyCard.Yearly;
                MonthlyCards[3].OriginalPrice = config.MonthlyCard.Yearly * 1.5m;
                MonthlyCards[3].Duration = config.MonthlyCard.YearlyDays.ToString();
                MonthlyCards[3].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "4");
                MonthlyCards[3].AveragePrice = SafeDivide(config.MonthlyCard.Yearly, config.MonthlyCard.YearlyDays) * 30;
            }

            if (config.PointCard != null && PointCards != null && PointCards.Count >= 4)
            {
                // For point cards Duration is hours as text, seconds / 3600; e.g. 36000 seconds
                // gives "10". AveragePrice is the price per hour, Price * 3600 / seconds; e.g. 20
                // over 36000 seconds gives 2. Bonus keys run from "5" to "8".
                PointCards[0].Price = config.PointCard.Points100;
                PointCards[0].OriginalPrice = config.PointCard.Points100 * 1.5m;
                PointCards[0].Duration = (config.PointCard.Points100Seconds / 3600m).ToString();
                PointCards[0].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "5");
                PointCards[0].AveragePrice = SafeDivide(config.PointCard.Points100 * 3600, config.PointCard.Points100Seconds);

                PointCards[1].Price = config.PointCard.Points300;
                PointCards[1].OriginalPrice = config.PointCard.Points300 * 1.5m;
                PointCards[1].Duration = (config.PointCard.Points300Seconds / 3600m).ToString();
                PointCards[1].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "6");
                PointCards[1].AveragePrice = SafeDivide(config.PointCard.Points300 * 3600, config.PointCard.Points300Seconds);

                PointCards[2].Price = config.PointCard.Points500;
                PointCards[2].OriginalPrice = config.PointCard.Points500 * 1.5m;
                PointCards[2].Duration = (config.PointCard.Points500Seconds / 3600m).ToString();
                PointCards[2].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "7");
                PointCards[2].AveragePrice = SafeDivide(config.PointCard.Points500 * 3600, config.PointCard.Points500Seconds);
                PointCards[3].Price = config.PointCard.Points1000;
                PointCards[3].OriginalPrice = config.PointCard.Points1000 * 1.5m;
                PointCards[3].Duration = (config.PointCard.Points1000Seconds / 3600m).ToString();
                PointCards[3].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "8");
                PointCards[3].AveragePrice = SafeDivide(config.PointCard.Points1000 * 3600, config.PointCard.Points1000Seconds);
            }

            if (config.Exclusive != null && ExclusiveCards != null && ExclusiveCards.Count >= 4)
            {
                // Same pattern as the monthly cards, with a 30-day average and bonus keys "9" to
                // "12".
                ExclusiveCards[0].Price = config.Exclusive.Monthly;
                ExclusiveCards[0].OriginalPrice = config.Exclusive.Monthly * 1.5m;
                ExclusiveCards[0].Duration = config.Exclusive.MonthlyDays.ToString();
                ExclusiveCards[0].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "9");
                ExclusiveCards[0].AveragePrice = SafeDivide(config.Exclusive.Monthly, config.Exclusive.MonthlyDays) * 30;

                ExclusiveCards[1].Price = config.Exclusive.Quarterly;
                ExclusiveCards[1].OriginalPrice = config.Exclusive.Quarterly * 1.5m;
                ExclusiveCards[1].Duration = config.Exclusive.QuarterlyDays.ToString();
                ExclusiveCards[1].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "10");
                ExclusiveCards[1].AveragePrice = SafeDivide(config.Exclusive.Quarterly, config.Exclusive.QuarterlyDays) * 30;

                ExclusiveCards[2].Price = config.Exclusive.HalfYear;
                ExclusiveCards[2].OriginalPrice = config.Exclusive.HalfYear * 1.5m;
                ExclusiveCards[2].Duration = config.Exclusive.HalfYearDays.ToString();
                ExclusiveCards[2].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "11");
                ExclusiveCards[2].AveragePrice = SafeDivide(config.Exclusive.HalfYear, config.Exclusive.HalfYearDays) * 30;

                ExclusiveCards[3].Price = config.Exclusive.Yearly;
                ExclusiveCards[3].OriginalPrice = config.Exclusive.Yearly * 1.5m;
                ExclusiveCards[3].Duration = config.Exclusive.YearlyDays.ToString();
                ExclusiveCards[3].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "12");
                ExclusiveCards[3].AveragePrice = SafeDivide(config.Exclusive.Yearly, config.Exclusive.YearlyDays) * 30;
            }

        }

        // 更新用户信息
        private void UpdateUserInfo()
        {
        }

        /// <summary>
        /// The format "0.##" with the invariant culture keeps at most two decimals and drops
        /// trailing zeros: 30 gives "¥ 30", 12.5 gives "¥ 12.5" and 9.999 rounds to "¥ 10". The
        /// null check covers calls made before InitializeComponent has assigned the control.
        /// </summary>
        private void UpdateOrderAmount(decimal amount)
        {
            if (OrderAmountText != null)
            {
                OrderAmountText.Text = "¥ " + amount.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        // 更新订单信息
        private void UpdateOrderInfo()
        {
            // The prefix comes from the tab that GetSelectedCardInfo finds, not from
            // SelectedCard.Type. Point cards show Duration followed by "h" (e.g. "10h"), and the
            // other two tabs show the card Title. If the tab cannot be found (index 0), the text
            // becomes empty.
            if (SelectedCard != null)
            {
                string orderInfo = string.Empty;
                var (tabIndex, cardIndex) = GetSelectedCardInfo();

                if (tabIndex == 1) // 包月卡
                {
                    orderInfo = "包月-" + SelectedCard.Title;
                }
                else if (tabIndex == 2) // 点卡
                {
                    orderInfo = "计时-" + SelectedCard.Duration + "h";
                }
                else if (tabIndex == 3) // 独享
                {
                    orderInfo = "独享-" + SelectedCard.Title;
                }

                if (OrderInfoText != null)
                {
                    OrderInfoText.Text = orderInfo;
                }
            }
            else
            {
                if (OrderInfoText != null)
                {
                    OrderInfoText.Text = string.Empty;
                }
            }
        }

        // 获取当前选中卡的标签页索引和卡片索引
        public (int tabIndex, int cardIndex) GetSelectedCardInfo()
        {
            // Walks up to the nearest Grid ancestor and matches it by reference against the three
            // content areas; any other Grid gives tab 0. The card index is the button's own
            // Grid.Column, which is 0 when it is not set. Returns (0, -1) when no card is selected
            // or no Grid ancestor exists.
            if (lastSelectedCard == null) return (0, -1);

            var parent = VisualTreeHelper.GetParent(lastSelectedCard);
            while (parent != null && !(parent is Grid))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent == null) return (0, -1);

            int tabIndex = 0;
            if (parent == MonthlyCardContent) tabIndex = 1;
            else if (parent == PointCardContent) tabIndex = 2;
            else if (parent == ExclusiveContent) tabIndex = 3;

            int cardIndex = Grid.GetColumn(lastSelectedCard);
            return (tabIndex, cardIndex);
        }

        /// <summary>
        /// The amount is the first 20-point TextBlock, and the title is the first 14-point
        /// TextBlock without a ¥ sign. A value that is not found becomes an empty string.
        /// </summary>
        private (string amount, string title) GetCardInfo(RadioButton card)
        {
            // 从RadioButton中获取金额和标题
            var textBlocks = FindVisualChildren<TextBlock>(card).ToList();
            string amount = textBlocks.FirstOrDefault(tb => tb.FontSize == 20)?.Text ?? "";
            string title = textBlocks.FirstOrDefault(tb => tb.FontSize == 14 && !tb.Text.Contains("¥"))?.Text ?? "";
            return (amount, title);
        }

        private void UpdatePaymentMethods(int allowedPaymentMethod)
        {
            // ClientConfig = 0 表示不显示任何支付方式
            if (allowedPaymentMethod == 0)
            {
                // With both disabled, TriggerRecharge takes rechargeType 0 from the config,
                // neither send branch runs, and no QR code is requested.
                AlipayRadio.IsEnabled = false;
                WeChatRadio.IsEnabled = false;
            }
            // ClientConfig = 1 表示仅支持支付宝
            else if (allowedPaymentMethod == 1)
            {
                AlipayRadio.IsEnabled = true;
                // Checking a button here changes the payment choice, which TriggerRecharge reads
                // only when the config allows both methods.
                AlipayRadio.IsChecked = true;
                WeChatRadio.IsEnabled = false;
            }
            // ClientConfig = 2 表示仅支持微信
            else if (allowedPaymentMethod == 2)
            {
                AlipayRadio.IsEnabled = false;
                WeChatRadio.IsEnabled = true;
                WeChatRadio.IsChecked = true;
            }
            // ClientConfig = 3 表示两种支付方式都支持
            else if (allowedPaymentMethod == 3)
            {
                AlipayRadio.IsEnabled = true;
                WeChatRadio.IsEnabled = true;
                // 默认选中支付宝
                AlipayRadio.IsChecked = true;
            }
            // 兼容旧版本逻辑，如果值不在0,1,2,3范围内，则两个支付方式都可用
            else
            {
                AlipayRadio.IsEnabled = true;
                WeChatRadio.IsEnabled = true;
            }
        }

        // 支付方式单选按钮选中变化事件
        private void PaymentMethod_Checked(object sender, RoutedEventArgs e)
        {
            // Changing the payment method builds the order again for the current card, so the QR
            // code matches the new method; with no card selected nothing is sent.
            if (SelectedCard != null)
            {
                // 重新触发支付流程
                TriggerRecharge();
            }
        }

        private string GenerateTimeStampWithRandom()
        {
            // 获取当前时间戳
            DateTime now = DateTime.Now;
            // The result is 24 digits: 14 from local time (yyyyMMddHHmmss) and 10 random digits,
            // each from 0 to 9. It is also written to OrderNumberText as a side effect.
            string timeStamp = now.ToString("yyyyMMddHHmmss"); // 格式化为14位时间戳
                                                               // 生成10位随机数
            Random random = new Random();
            string randomNumber = "";
            for (int i = 0; i < 10; i++)
            {
                randomNumber += random.Next(0, 10).ToString(); // 生成随机数
            }
            // 合并时间戳和随机数
            string result = timeStamp + randomNumber;

            // 显示到界面
            if (OrderNumberText != null)
            {
                OrderNumberText.Text = result;
            }
            return result;
        }

        private void UserAgreement_Click(object sender, RoutedEventArgs e)
        {
            // 打开用户协议页面
            try
            {
                // UseShellExecute lets the operating system open the address with its default
                // handler; any failure shows an error box instead of an exception.
                Process.Start(new ProcessStartInfo { FileName = "https://support.example/faq.html", UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox.Show("无法打开网页", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 充值处理逻辑
        public void TriggerRecharge()
        {

            // Does nothing without SelectedCard. The steps run in order: refresh the order text,
            // choose the payment type, raise RechargeRequested, clear the QR image, create a new
            // order number, check the phone number, then build and send the order code. Any
            // exception is swallowed.
            try
            {
                if (SelectedCard != null)
                {
                    // 更新订单信息
                    UpdateOrderInfo();

                    // 获取选中的卡片信息
                    int cardType = SelectedCard.Type;
                    int cardIndex = SelectedCard.Index;
                    decimal cardPrice = SelectedCard.Price;

                    // 获取服务器配置的支付方式
                    var currentConfig = TcpClientHandler.GetCurrentPriceConfig();
                    // Without a current config, both methods count as allowed and ClientId is 0.
                    int allowedPaymentMethod = currentConfig?.AllowedPaymentMethod ?? 3; // 默认为3(两种支付方式都支持)

                    // 获取ClientId
                    int clientId = currentConfig?.ClientId ?? 0;

                    // 确定充值类型：根据服务器配置和用户选择
                    int rechargeType;

                    if (allowedPaymentMethod == 3) // 两种支付方式都支持时，根据用户选择决定
                    {
                        // 检查AlipayRadio和WeChatRadio是否为null
                        if (AlipayRadio == null || WeChatRadio == null)
                        {
                            // 如果为null，默认使用支付宝
                            rechargeType = 1;
                        }
                        else
                        {
                            // 根据用户主动选择的支付方式
                            // 1=支付宝，2=微信
                            rechargeType = AlipayRadio.IsChecked == true ? 1 : 2;
                        }
                    }
                    else // 单一支付方式时，强制使用服务器配置的支付方式
                    {
                        // The config value is used as it is, so 1 and 2 map straight to the send
                        // branches below; 0 or any value other than 1 to 3 matches neither, and
                        // nothing is sent.
                        rechargeType = allowedPaymentMethod; // 1=支付宝，2=微信
                    }

                    // 获取卡片名称和时长用于支付
                    string cardTitle = SelectedCard.Title;
                    string cardDuration = SelectedCard.Duration;

                    RechargeRequested?.Invoke(this, new RechargeEventArgs(cardType, cardIndex, cardPrice, rechargeType, cardTitle, cardDuration));
                    // 显示加载状态
                    ShowQRCodeLoading();


                    string currentTimeStamp = GenerateTimeStampWithRandom();

                    // 验证phoneNumber是否有效
                    if (GlobalData.Instance?.UserInfo?.PhoneNumber == null)
                    {
                        Toast.Show(ToastType.Error, "无法获取手机号,请重新登录");
                        return;
                    }

                    // The cast to int drops any fractional part of the price; only the
                    // rechargeType 2 branch uses this value.
                    int amount = (int)cardPrice;
                    string code;
                    if (rechargeType == 1)
                    {
                        // Code layout: clientId_phone_game(rawServer)@amount#orderNumber for
                        // exclusive cards (type 3), and clientId_phone_()@amount#orderNumber for
                        // the others. This branch writes the amount with two decimals, e.g. a
                        // price of 30 gives "30.00".
                        string realAmount = cardPrice.ToString("0.00", CultureInfo.InvariantCulture); // 保留 2 位小数
                        if (cardType == 3)
                        {
                            code = string.Format("{0}_{1}_{2}({3})@{4}#{5}",
                                                clientId,
                                                GlobalData.Instance.UserInfo.PhoneNumber,
                                                selectedGame,
                                                selectedServerOriginal,
                                                realAmount,
                                                currentTimeStamp);
                        }
                        else
                        {
                            code = string.Format("{0}_{1}_()@{2}#{3}",
                                                clientId,
                                                GlobalData.Instance.UserInfo.PhoneNumber,
                                                realAmount,
                                                currentTimeStamp);
                        }
                        // The third argument matches rechargeType: 1 here and 2 in the branch
                        // below.
                        DllApi.SendRequest(8888, 8876, 1, 0, code, null, -1);
                    }
                    else if (rechargeType == 2)
                    {
                        // This branch uses the same layout but writes the integer amount times
                        // 100, e.g. a price of 30 gives 3000.
                        amount *= 100; 
                        if (cardType == 3)
                        {
                            code = string.Format("{0}_{1}_{2}({3})@{4}#{5}",
                                                clientId,
                                                GlobalData.Instance.UserInfo.PhoneNumber,
                                                selectedGame,
                                                selectedServerOriginal,
                                                amount,
                                                currentTimeStamp);
                        }
                        else
                        {
                            code = string.Format("{0}_{1}_()@{2}#{3}",
                                                clientId,
                                                GlobalData.Instance.UserInfo.PhoneNumber,
                                                amount,
                                                currentTimeStamp);
                        }
                        DllApi.SendRequest(8888, 8876, 2, 0, code, null, -1);
                    }

                }
                else
                {
                }
            }
            catch (Exception)
            {
            }
        }

        // 显示二维码加载状态
        private void ShowQRCodeLoading()
        {
            // 空引用检查
            if (QRCodeImage == null || LoadingText == null)
            {
                return;
            }

            // 清空之前的二维码并显示加载提示
            QRCodeImage.Source = null;
            // With the image already cleared, only the loading text is visible, so an old QR code
            // is never shown while the new one is pending.
            LoadingText.Visibility = Visibility.Visible;
        }

        // 处理接收到的二维码URL
        private void OnQRCodeUrlReceived(object sender, string qrCodeUrl)
        {
            // The handler may run on any thread, so all control access goes through
            // Dispatcher.Invoke, which waits until the update has run. If GenerateQRCode returns
            // null, the loading text stays and shows a failure message. If an exception is thrown,
            // a second attempt sets an error text, and a failure of that attempt is ignored.
            try
            {
                // 在UI线程上更新界面
                Dispatcher.Invoke(() =>
                {
                    // 空引用检查
                    if (QRCodeImage == null || LoadingText == null)
                    {
                        return;
                    }

                    // 根据URL生成二维码
                    BitmapSource qrCode = GenerateQRCode(qrCodeUrl, 200, 200);
                    if (qrCode != null)
                    {
                        // 显示生成的二维码
                        QRCodeImage.Source = qrCode;
                        LoadingText.Visibility = Visibility.Collapsed; // 隐藏加载提示
                    }
                    else
                    {
                        LoadingText.Text = "二维码生成失败";
                    }
                });
            }
            catch (Exception)
            {
                // 在UI线程上更新错误状态
                try
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (LoadingText != null)
                        {
                            LoadingText.Text = "二维码加载出错";
                        }
                    });
                }
                catch (Exception)
                {
                    // 如果连UI更新都失败了，则忽略
                }
            }
        }

        // 生成二维码
        private BitmapSource GenerateQRCode(string content, int width, int height)
        {
            try
            {
                // Encodes the text as a ZXing QR code at width by height pixels with no margin,
                // then turns the GDI+ Bitmap into a WPF image through a PNG in memory.
                // CacheOption.OnLoad reads the whole stream during EndInit, so the stream can be
                // disposed on return, and Freeze lets the image be used across threads. Any
                // failure returns null.
                BarcodeWriter writer = new BarcodeWriter
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new EncodingOptions
                    {
                        Width = width,
                        Height = height,
                        Margin = 0
                    }
                };

                Bitmap qrCodeBitmap = writer.Write(content);

                // 将Bitmap转换为BitmapSource以在WPF中显示
                using (MemoryStream memory = new MemoryStream())
                {
                    qrCodeBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                    memory.Position = 0;

                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = memory;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();

                    return bitmapImage;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void GameSelection_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing a game clears both server fields, looks the game up by exact name in
            // GlobalData.Instance.ExclusiveGameData and binds its servers, then checks the first
            // server once the buttons exist. If the game is not found, the server list bound
            // earlier stays in place.
            var radioButton = sender as RadioButton;
            if (radioButton != null)
            {
                var gameItem = radioButton.DataContext as GameNameItem;
                if (gameItem != null)
                {
                    selectedGame = gameItem.GameName;
                    selectedServer = "";  // 重置服务器选择
                    selectedServerOriginal = "";
                    // 获取选中游戏的服务器列表，使用原始游戏名进行匹配
                    var game = GlobalData.Instance.ExclusiveGameData?.FirstOrDefault(g => g.game_name == selectedGame);
                    if (game != null)
                    {
                        // 按逗号分割服务器列表，并转换为GameServerItem
                        var validServers = game.game_qu.Split(',')
                            .Where(s => !string.IsNullOrEmpty(s.Trim()));

                        // Entries are split on commas, and empty or blank ones are dropped. Each
                        // item shows the trimmed part before '*' and keeps the whole trimmed
                        // entry, e.g. " S1*x " shows "S1" and keeps "S1*x".
                        var servers = new ObservableCollection<GameServerItem>(
                            validServers.Select(s => new GameServerItem
                            {
                                ServerName = s.Split('*')[0].Trim(),  // 显示主服务器名称
                                ServerNameOriginal = s.Trim(),     // 保持原始格式用于数据库更新
                                IsSelected = false
                            })
                        );

                        if (GameServerGrid != null)
                        {
                            GameServerGrid.ItemsSource = servers;

                            // 使用 Dispatcher 确保在ItemsControl完全更新后再选中第一个服务器
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Runs at Loaded priority so the ItemsControl has built buttons
                                // for the new list before the first one is looked up and checked.
                                var firstServer = FindVisualChildren<RadioButton>(GameServerGrid)
                                    .FirstOrDefault(rb => rb.GroupName == "ServerSelection");
                                if (firstServer != null)
                                {
                                    firstServer.IsChecked = true;
                                }
                            }), DispatcherPriority.Loaded);
                        }
                    }

                    if (SelectedGameText != null)
                    {
                        SelectedGameText.Text = selectedGame;
                    }

                    // 更新游戏卡片的选中状态样式
                    ResetGameCardStyles();
                    // All game cards are reset first so only the new choice keeps the 2-pixel
                    // border. A template without a part named "border" leaves the look unchanged.
                    var border = radioButton.Template.FindName("border", radioButton) as Border;
                    if (border != null)
                    {
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(0xED, 0x9C, 0x4C)); // 使用主题橙色
                        border.BorderThickness = new Thickness(2);
                    }
                }
            }
        }

        // 重置游戏卡片样式
        private void ResetGameCardStyles()
        {
            // Restores background, a 1-pixel thickness and the border brush on every game button
            // in the visual tree; it does nothing while no list is bound.
            if (GameNameGrid != null && GameNameGrid.ItemsSource != null)
            {
                var gameCards = FindVisualChildren<RadioButton>(GameNameGrid)
                    .Where(rb => rb.GroupName == "GameSelection");

                foreach (var card in gameCards)
                {
                    var border = card.Template.FindName("border", card) as Border;
                    if (border != null)
                    {
                        border.Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)); // 使用主题背景色
                        border.BorderThickness = new Thickness(1);
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)); // 使用主题边框色
                    }
                }
            }
        }

        private void ServerSelection_Checked(object sender, RoutedEventArgs e)
        {
            // A server is accepted only after a game is chosen; otherwise the button is unchecked
            // again. A valid pick stores both server names and shows "game(server)". An exclusive
            // card (type 3) sends its order again because the order code embeds the game and the
            // raw server name.
            var radioButton = sender as RadioButton;
            if (radioButton != null)
            {
                var server = radioButton.DataContext as GameServerItem;
                if (server != null && !string.IsNullOrEmpty(selectedGame))
                {
                    selectedServer = server.ServerName;
                    selectedServerOriginal = server.ServerNameOriginal;

                    if (SelectedGameText != null)
                    {
                        SelectedGameText.Text = selectedGame + "(" + selectedServer + ")";
                    }

                    // 如果当前选中的是独享卡,重新触发获取二维码
                    if (SelectedCard != null && SelectedCard.Type == 3) // 3表示独享卡类型
                    {
                        TriggerRecharge();
                    }

                    // 更新服务器卡片的选中状态样式
                    ResetServerStyles();
                    var border = radioButton.Template.FindName("border", radioButton) as Border;
                    if (border != null)
                    {
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(0xED, 0x9C, 0x4C)); // 使用主题橙色
                        border.BorderThickness = new Thickness(2);
                    }
                }
                else
                {
                    // 如果没有选择游戏，取消选择
                    radioButton.IsChecked = false;
                }
            }
        }

        // 重置服务器按钮样式
        private void ResetServerStyles()
        {
            // Same reset as for game cards, applied to every server button so only the newly
            // picked server keeps the highlight.
            if (GameServerGrid != null && GameServerGrid.ItemsSource != null)
            {
                var serverCards = FindVisualChildren<RadioButton>(GameServerGrid)
                    .Where(rb => rb.GroupName == "ServerSelection");

                foreach (var card in serverCards)
                {
                    var border = card.Template.FindName("border", card) as Border;
                    if (border != null)
                    {
                        border.Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)); // 使用主题背景色
                        border.BorderThickness = new Thickness(1);
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)); // 使用主题边框色
                    }
                }
            }
        }

        private void SearchGame_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed, lower-cased substring match, e.g. "ab" matches "xABy". The filter builds a
            // new collection, so originalGameList is never changed, and empty text binds it again.
            string searchText = GameSearchBox.Text.Trim().ToLower();

            if (string.IsNullOrEmpty(searchText))
            {
                // 如果搜索词为空，显示所有游戏
                GameNameGrid.ItemsSource = originalGameList;
            }
            else
            {
                // 过滤包含搜索词的游戏名称
                var filteredGames = new ObservableCollection<GameNameItem>(
                    originalGameList.Where(game =>
                        game.GameName.ToLower().Contains(searchText))
                );
                GameNameGrid.ItemsSource = filteredGames;
            }
        }

        private void GameSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same search; Handled stops the key from routing further.
            if (e.Key == Key.Return)
            {
                SearchGame_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void MyExclusiveButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the child window closes; with this window as Owner, the
            // child stays above the recharge window.
            MyExclusiveWindow myExclusiveWindow = new MyExclusiveWindow();
            myExclusiveWindow.Owner = this;
            myExclusiveWindow.ShowDialog();
        }
    }
}
