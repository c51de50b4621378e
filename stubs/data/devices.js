{
  "recovery_url": "http://download2.clockworkmod.com/recoveries/recovery-clockwork-%s-%s.img",
  "devices": [
    {
      "key": "mako",
      "version": "6.0.4.7"
    },
    {
      "key": "flo",
      "version": "6.0.4.7"
    },
    {
      "key": "crespo",
      "version": "6.0.4.6"
    },
    {
      "key": "m7ul",
      "version": "6.0.4.6"
    },
    {
      "key": "i9300",
      "version": "6.0.4.5"
    },
    {
      "key": "n7000",
      "version": "6.0.4.5"
    }
  ]
}
