/*
 * A bindable pricing option whose setters raise PropertyChanged only when the value actually
 * changes. Setting Price also recomputes AveragePrice from Type, Index and Duration, but changing
 * those three does not, so they must be set before Price for the average to be right. Type, Index
 * and Unit are plain properties that never notify.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace LordeTo.Models
{
    public class RechargeCardItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private decimal _price;

        // 卡密类型与档位索引

        public int Type { get; set; }
        public int Index { get; set; }
        private decimal _originalPrice;
        private string _title;
        private string _duration;
        private string _bonusDays;
        private decimal _averagePrice;

        public string BonusDays
        {
            get => _bonusDays;
            set
            {
                if (_bonusDays != value)
                {
                    _bonusDays = value;
                    OnPropertyChanged(nameof(BonusDays));
                }
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public string Duration
        {
            get => _duration;
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    OnPropertyChanged(nameof(Duration));
                }
            }
        }

        public decimal Price
        {
            get => _price;
            set
            {
                if (_price != value)
                {
                    _price = value;
                    OnPropertyChanged(nameof(Price));
                    CalculateAveragePrice();
                }
            }
        }

        public decimal OriginalPrice
        {
            get => _originalPrice;
            set
            {
                if (_originalPrice != value)
                {
                    _originalPrice = value;
                    OnPropertyChanged(nameof(OriginalPrice));
                }
            }
        }

        public string Unit { get; set; }

        public decimal AveragePrice
        {
            get => _averagePrice;
            set
            {
                if (_averagePrice != value)
                {
                    _averagePrice = value;
                    // This literal must stay in step with the property name, since nameof is not
                    // used here.
                    OnPropertyChanged("AveragePrice");
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// Types 1 and 3 divide Price by 1, 3, 6 or 12 for Index 0 to 3, so Type 1, Index 2 and
        /// Price 60 give 10. Type 2 divides by the hours in Duration. Any other Type or Index
        /// leaves the average equal to Price.
        /// </summary>
        private void CalculateAveragePrice()
        {
            decimal averagePrice = Price;

            // 根据当前选中的卡密类型和索引计算均价
            if (Type == 1)
            {
                switch (Index)
                {
                    case 0:
                        averagePrice = Price; // 直接等于价格
                        break;
                    case 1:
                        averagePrice = Price / 3m;
                        break;
                    case 2:
                        averagePrice = Price / 6m;
                        break;
                    case 3:
                        averagePrice = Price / 12m;
                        break;
                }
            }
            else if (Type == 2) // 点卡类型
            {
                int hours = 0;
                // 从时长中解析小时数
                string hoursStr = Duration?.Replace("小时", "").Trim() ?? "";
                // hours > 0 guards the division; a zero, negative or unparsable count such as
                // "1.5小时" leaves the average at Price. With Price 12 and "24小时" the result is 0.5.
                if (int.TryParse(hoursStr, out hours) && hours > 0)
                {
                    averagePrice = Price / hours;
                }
            }
            else if (Type == 3) // 加时卡类型
            {
                switch (Index)
                {
                    case 0:
                        averagePrice = Price; // 直接等于价格
                        break;
                    case 1:
                        averagePrice = Price / 3m;
                        break;
                    case 2:
                        averagePrice = Price / 6m;
                        break;
                    case 3:
                        averagePrice = Price / 12m;
                        break;
                }
            }

            // The setter notifies only on change, so this explicit call makes listeners hear
            // AveragePrice even when it is unchanged, and twice when it did change.
            AveragePrice = averagePrice;
            OnPropertyChanged(nameof(AveragePrice));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName when a caller omits it; the setters here pass names
        /// explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
