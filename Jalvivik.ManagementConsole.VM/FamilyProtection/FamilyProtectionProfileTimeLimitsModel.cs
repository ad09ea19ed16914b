/*
 * Models weekly access as seven DayAccess objects, each holding four part-of-day switches. Every
 * day setter moves its change subscription from the old object to the new one. Toggling any switch
 * on any current day therefore raises one notification named "DayAccess_PropertyChanged" on the
 * weekly model, which does not say which day or switch changed. Replacing a whole day raises that
 * day's own property name instead.
 */
namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Four independent switches with no combination forbidden; each setter notifies only when the
    /// value actually changes.
    /// </summary>
    public class DayAccess : BaseModel
    {
        private bool _morning;
        public bool Morning
        {
            get { return _morning; }
            set
            {
                if (value != _morning)
                {
                    _morning = value;
                    NotifyPropertyChanged("Morning");
                }
            }
        }

        private bool _afternoon;
        public bool Afternoon
        {
            get { return _afternoon; }
            set
            {
                if (value != _afternoon)
                {
                    _afternoon = value;
                    NotifyPropertyChanged("Afternoon");
                }
            }
        }

        private bool _evening;
        public bool Evening
        {
            get { return _evening; }
            set
            {
                if (value != _evening)
                {
                    _evening = value;
                    NotifyPropertyChanged("Evening");
                }
            }
        }

        private bool _night;
        public bool Night
        {
            get { return _night; }
            set
            {
                if (value != _night)
                {
                    _night = value;
                    NotifyPropertyChanged("Night");
                }
            }
        }
    }

    /// <summary>
    /// A day may be null; its setter then only detaches from the previous object.
    /// </summary>
    public class FamilyProtectionProfileTimeLimitsModel : BaseModel
    {
        private DayAccess _monday;
        public DayAccess Monday
        {
            get { return _monday; }
            set
            {
                if (value != _monday)
                {
                    // Detaching first stops a replaced DayAccess from still raising notifications
                    // here and from staying referenced by this model.
                    if (_monday != null)
                    {
                        _monday.PropertyChanged -= DayAccess_PropertyChanged;
                    }

                    _monday = value;

                    if (_monday != null)
                    {
                        _monday.PropertyChanged += DayAccess_PropertyChanged;
                    }
                    // Raised after the subscription swap, so a listener reacting to Monday already
                    // sees the new object wired up.
                    NotifyPropertyChanged("Monday");
                }
            }
        }

        /// <summary>
        /// Forwards every change from any attached day under one fixed name, whatever property
        /// changed. If the same DayAccess is assigned to two days, it is subscribed twice and each
        /// change is forwarded twice.
        /// </summary>
        private void DayAccess_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("DayAccess_PropertyChanged");
        }

        private DayAccess _tuesday;
        public DayAccess Tuesday
        {
            get { return _tuesday; }
            set
            {
                // Assigning the object already held does nothing: no detach, no reattach and no
                // notification.
                if (value != _tuesday)
                {
                    if (_tuesday != null)
                    {
                        _tuesday.PropertyChanged -= DayAccess_PropertyChanged;
                    }

                    _tuesday = value;

                    if (_tuesday != null)
                    {
                        _tuesday.PropertyChanged += DayAccess_PropertyChanged;
                    }

                    NotifyPropertyChanged("Tuesday");
                }
            }
        }

        private DayAccess _wednesday;
        public DayAccess Wednesday
        {
            get { return _wednesday; }
            set
            {
                if (value != _wednesday)
                {
                    if (_wednesday != null)
                    {
                        _wednesday.PropertyChanged -= DayAccess_PropertyChanged;
                    }

                    _wednesday = value;

                    if (_wednesday != null)
                    {
                        _wednesday.PropertyChanged += DayAccess_PropertyChanged;
                    }

                    NotifyPropertyChanged("Wednesday");
                }
            }
        }

        private DayAccess _thursday;
        public DayAccess Thursday
        {
            get { return _thursday; }
            set
            {
                if (value != _thursday)
                {
                    if (_thursday != null)
                    {
                        _thursday.PropertyChanged -= DayAccess_PropertyChanged;
                    }

                    _thursday = value;

                    if (_thursday != null)
                    {
                        _thursday.PropertyChanged += DayAccess_PropertyChanged;
                    }

                    NotifyPropertyChanged("Thursday");
                }
            }
        }

        private DayAccess _friday;
        public DayAccess Friday
        {
            get { return _friday; }
            set
            {
                if (value != _friday)
                {
                    if (_friday != null)
                    {
                        _friday.PropertyChanged -= DayAccess_PropertyChanged;
                    }

                    _friday = value;

                    if (_friday != null)
                    {
                        _friday.PropertyChanged += DayAccess_PropertyChanged;
                    }

                    NotifyPropertyChanged("Friday");
                }
            }
        }

        private DayAccess _saturday;
        public DayAccess Saturday
        {
            get { return _saturday; }
            set
            {
                if (value != _saturday)
                {
                    if (_saturday != null)
                    {
                        _saturday.PropertyChanged -= DayAccess_PropertyChanged;
                    }

                    _saturday = value;

                    if (_saturday != null)
                    {
                        _saturday.PropertyChanged += DayAccess_PropertyChanged;
                    }

                    NotifyPropertyChanged("Saturday");
                }
            }
        }

        /// <summary>
        /// Each day starts null, so changes on it are not forwarded until a DayAccess is assigned.
        /// </summary>
        private DayAccess _sunday;
        public DayAccess Sunday
        {
            get { return _sunday; }
            set
            {
                if (value != _sunday)
                {
                    if (_sunday != null)
                    {
                        _sunday.PropertyChanged -= DayAccess_PropertyChanged;
                    }

                    _sunday = value;

                    if (_sunday != null)
                    {
                        _sunday.PropertyChanged += DayAccess_PropertyChanged;
                    }

                    NotifyPropertyChanged("Sunday");
                }
            }
        }
    }
}
